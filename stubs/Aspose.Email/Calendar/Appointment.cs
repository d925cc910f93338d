// Stands in for Aspose.Email.Calendar.Appointment: the first event of an iCalendar (.ics) file, read
// through Ical.Net.
using Ical.Net.DataTypes;

namespace Aspose.Email.Calendar;

public enum AppointmentSaveFormat
{
    Ics
}

public class Appointment
{
    public string? Summary { get; private init; }
    public string? Location { get; private init; }
    public string? Description { get; private init; }

    /// <summary>Local time; an event with a floating time (no zone) keeps its clock time.</summary>
    public DateTime StartDate { get; private init; }

    public DateTime EndDate { get; private init; }

    public static Appointment Load(string path)
    {
        var calendar = Ical.Net.Calendar.Load(File.ReadAllText(path))
                       ?? throw new FormatException("Not an iCalendar file: " + path);
        var ev = calendar.Events.FirstOrDefault() ?? throw new FormatException("No VEVENT in " + path);
        var end = ev.DtEnd ?? (ev.DtStart != null && ev.Duration != null ? ev.DtStart.Add(ev.Duration.Value) : null);
        return new Appointment
        {
            Summary = ev.Summary,
            Location = ev.Location,
            Description = ev.Description,
            StartDate = ToLocal(ev.DtStart),
            EndDate = ToLocal(end),
        };
    }

    private static DateTime ToLocal(CalDateTime? value)
    {
        if (value == null) return default;
        return value.IsFloating ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value.AsUtc.ToLocalTime();
    }
}
