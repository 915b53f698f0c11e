// Stand-in for the logging of the OCA control library, which cannot be had here: each call
// writes one console line.
using System;

namespace Oca.HostInterface.Interfaces
{
    /// <summary>
    /// Writes the library's log lines to the console.
    /// </summary>
    public static class OcfHostInterface
    {
        public static void LogInfo(string format, params object[] args)
        {
            Log("INFO", format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Log("WARNING", format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Log("ERROR", format, args);
        }

        private static void Log(string level, string format, object[] args)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, string.Format(format, args));
        }
    }
}
