using System.Globalization;
using System.Text.Json;

namespace AlleLix.Engine.Contracts;

/// <summary>
/// The wire format of the stdin/stdout protocol: camelCase names, commands read without regard to
/// case, and UTC timestamps in round-trip form.
/// </summary>
public static class ProtocolJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    public static string TimestampUtc() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
}
