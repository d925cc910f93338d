/*
 * Writes explorer stage timings to the console as "[explorer-timing] stage: N ms", adding " |
 * detail" only when detail is non-empty.
 */
using System;
using System.Diagnostics;

namespace AlleLix.Engine.Explorer
{
    internal static class ExplorerTiming
    {
        public static void Log(string stage, long ms, string? detail = null)
        {
            var extra = string.IsNullOrEmpty(detail) ? string.Empty : " | " + detail;
            Console.WriteLine($"[explorer-timing] {stage}: {ms} ms{extra}");
        }

        public static long ElapsedMs(Stopwatch sw) => sw.ElapsedMilliseconds;
    }
}
