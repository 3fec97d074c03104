/*
 * Appends timestamped diagnostic lines to one text file, with every call serialised by a static
 * lock. On the first Write it deletes a leftover file under /user. Resolve then tries the
 * candidate paths in order and keeps the first one it can append to, writing a header there. Later
 * writes append to that path; once the running count passes the cap, the file is deleted and a new
 * one begins. Every failure is swallowed, so callers never see an exception, and a run with no
 * writable path simply writes nothing.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// One diagnostic text file, independent of the console and trace settings.
    ///
    /// The file is placed in the first writable of several candidate directories:
    ///
    ///   1. /user under the application root
    ///   2. the application directory
    ///   3. the application root
    ///   4. /user
    ///   5. the current directory
    ///
    /// IT IS BOUNDED. Once the cap is exceeded the file is discarded and the next write starts a
    /// fresh one.
    /// </summary>
    public static class ClimateSyncDiag
    {
        /// <summary>
        /// Serialises the one-time path resolution, the character counter and the file appends
        /// across threads.
        /// </summary>
        private static readonly object Gate = new object();

        private const string FileName = "ClimateSyncDiag.txt";

        /// <summary>
        /// Hard cap. When exceeded, the current file is discarded and the next write
        /// starts a fresh one: bounded disk, and the file we keep always holds the
        /// MOST RECENT history.
        /// </summary>
        private const long MaxBytes = 512 * 1024;

        /// <summary>
        /// Characters appended since the file was last started, counted from line lengths; the
        /// header written by Resolve is not counted.
        /// </summary>
        private static long _written;
        /// <summary>
        /// Null when no candidate was writable; Write then returns early on every call.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Set before resolution runs, so resolution is attempted only once per process, even when
        /// it finds no path.
        /// </summary>
        private static bool _resolved;

        /// <summary>Where the data points actually are.</summary>
        public static string ResolvedPath { get { return _path; } }

        private static string Resolve()
        {
            var candidates = new List<string>();
            // Strips trailing slashes so that each candidate is the directory, one '/', then the
            // file name.
            Action<string> addDir = delegate(string dir)
            {
                if (string.IsNullOrEmpty(dir)) return;
                string d = dir.TrimEnd('/', '\\');
                candidates.Add(d + '/' + FileName);
            };

            // Each platform directory lookup has its own try, so one lookup that throws does not
            // skip the others.
            try { addDir(Directory.GetApplicationRootDirectory() + "/user"); } catch { }
            try { addDir(Directory.GetApplicationDirectory()); } catch { }

            // Root fallbacks last.
            try { addDir(Directory.GetApplicationRootDirectory()); } catch { }
            addDir("/user");
            addDir(".");

            foreach (string p in candidates)
            {
                try
                {
                    // Opening in Append mode both tests that the path is writable and creates the
                    // file; the header marks where this run began.
                    using (var fs = new FileStream(p, FileMode.Append, FileAccess.Write))
                    using (var sw = new StreamWriter(fs))
                        sw.Write("---- ClimateSync trace opened at "
                                 + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                 + " (" + p + ") ----\r\n");
                    return p;
                }
                catch { /* that directory does not exist or is not writable - try the next */ }
            }
            // Returned when no candidate could be opened.
            return null;
        }

        /// <summary>
        /// Writes one timestamped line. NEVER throws.
        /// Rolls the file if the cap is hit.
        /// </summary>
        public static void Write(string label, string message)
        {
            try
            {
                lock (Gate)
                {
                    if (!_resolved)
                    {
                        _resolved = true;

                        // Each run starts with an empty /user file.
                        string stale = "/user/" + FileName;
                        // Deleting before Resolve means the /user candidate starts empty for
                        // this run; a file at any other candidate is appended to.
                        try { if (File.Exists(stale)) File.Delete(stale); } catch { }
                        _path = Resolve();
                        _written = 0;
                    }
                    if (_path == null) return;

                    var now = DateTime.Now;
                    // Time of day to the millisecond only; the date appears in the header Resolve
                    // writes.
                    var hms = now.ToString("HH:mm:ss.fff");
                    string line = hms + "  " + (label ?? "?") + "  " + message + "\r\n";

                    // Rotate at the cap BEFORE appending so we stay bounded.
                    if (_written > MaxBytes)
                    {
                        // With MaxBytes at 524288, a write that arrives when the count is 524300
                        // deletes the file and resets the count, so its line becomes the first
                        // line of a new file.
                        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
                        _written = 0;
                    }

                    using (var fs = new FileStream(_path, FileMode.Append, FileAccess.Write))
                    using (var sw = new StreamWriter(fs))
                        sw.Write(line);

                    // Adds the line's character count, including the CRLF.
                    _written += line.Length;
                }
            }
            catch { /* observability must never take the process down, on any processor */ }
        }

        /// <summary>
        /// Flattens line breaks and caps a string at <paramref name="max"/> characters for one-line diag context.
        /// </summary>
        public static string Brief(string data, int max)
        {
            // Null and empty both give a placeholder, so the log line never has a blank field.
            if (string.IsNullOrEmpty(data)) return "<empty>";
            var flat = data.Replace("\r", "").Replace("\n", " | ");
            // Truncation appends the original length. For example, a 300-character string with max
            // 80 gives its first 80 flattened characters followed by " ...[300 chars]".
            return flat.Length <= max ? flat : flat.Substring(0, max) + " ...[" + data.Length + " chars]";
        }
    }
}
