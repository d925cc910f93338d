namespace AlleLix.Engine.Host;

using System.Text;

/// <summary>
/// Keeps the JSON protocol alone on the real stdout. Libraries that print to Console.Out would
/// otherwise tear or corrupt the event lines the parent reads.
/// </summary>
internal static class ProtocolStdout
{
    /// <summary>
    /// Returns a writer on the process's standard output for protocol events, and points
    /// Console.Out at standard error so any other console output lands there instead.
    /// </summary>
    public static TextWriter Isolate()
    {
        var protocol = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        Console.SetOut(Console.Error);
        return TextWriter.Synchronized(protocol);
    }
}
