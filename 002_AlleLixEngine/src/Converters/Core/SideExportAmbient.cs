/*
 * Per-thread ambient slots, where ThreadStatic gives each thread its own session, folder and
 * index.
 */
namespace AlleLix.Engine.Converters.Core;

public static class SideExportAmbient
{
    [ThreadStatic]
    public static SideExportSession? Current;

    [ThreadStatic]
    public static string? RelativeFolder;

    [ThreadStatic]
    public static int Index;
}
