/*
 * Declares three static logging calls, one per severity, each taking a log module and a message;
 * error calls may also pass an exception.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AlleLix.Engine.Mbox;

namespace AlleLix.Engine.Mbox;
internal static class AppLogger
{
public static void Info(LogModule module, string message) { }
public static void Warning(LogModule module, string message) { }
public static void Error(LogModule module, string message, Exception? ex = null) { }
}
