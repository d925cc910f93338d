// Stands in for Aspose.Email.Mapi.MapiCalendar: an Outlook appointment (IPM.Appointment) as plain
// fields, read from the appointment properties of MS-OXOCAL, and saved as an iCalendar
// file through Ical.Net.
using System.Text;
using Aspose.Email.Calendar;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using static Aspose.Email.Mapi.MapiPropertyTag;

namespace Aspose.Email.Mapi;

public class MapiCalendar : IMapiMessageItem
{
    public string? Subject { get; set; }
    public string? Location { get; set; }
    public string? Body { get; set; }

    /// <summary>UTC when read from a message; a value set without a zone is taken as local time.</summary>
    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public void Save(string path, AppointmentSaveFormat format)
    {
        var ev = new CalendarEvent { Summary = Subject, Location = Location, Description = Body };
        if (StartDate != default) ev.DtStart = new CalDateTime(StartDate.ToUniversalTime(), true);
        if (EndDate != default) ev.DtEnd = new CalDateTime(EndDate.ToUniversalTime(), true);
        var calendar = new Ical.Net.Calendar();
        calendar.Events.Add(ev);
        File.WriteAllText(path, new CalendarSerializer().SerializeToString(calendar), new UTF8Encoding(false));
    }

    internal static MapiCalendar FromMapi(MapiMessage m)
    {
        var p = m.Props;
        return new MapiCalendar
        {
            Subject = m.Subject,
            Body = m.Body,
            Location = p.Str(KnownPropertyList.Location) ?? p.Str(PR_LOCATION),
            StartDate = p.Date(KnownPropertyList.AppointmentStartWhole) ?? p.Date(PR_START_DATE) ?? p.Date(KnownPropertyList.CommonStart) ?? default,
            EndDate = p.Date(KnownPropertyList.AppointmentEndWhole) ?? p.Date(PR_END_DATE) ?? p.Date(KnownPropertyList.CommonEnd) ?? default,
        };
    }
}
