/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): where every driver part's Log goes.
 * Nothing is written while logging is off; a custom logger takes the line when there is one, and
 * standard error otherwise.
 */
using System;

namespace Crestron.RAD.Common
{
    /// <summary>The one log sink of the stand-in.</summary>
    internal static class DriverLog
    {
        /// <summary>Writes <paramref name="message"/> when <paramref name="enabled"/>.</summary>
        public static void Write(bool enabled, Action<string> customLogger, string message)
        {
            if (!enabled) return;
            if (customLogger != null) customLogger(message);
            else Console.Error.WriteLine(message);
        }
    }
}
