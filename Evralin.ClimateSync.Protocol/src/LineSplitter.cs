/*
 * Collects received text chunks and returns each complete line once a CR or LF arrives, keeping
 * any unterminated tail for the next call. It has no lock of its own, and ClimateSyncController
 * calls Append and Clear only while holding its _lock.
 */
using System.Collections.Generic;
using System.Text;

namespace Evralin.ClimateSync.Protocol
{
    /// <summary>
    /// Accumulates inbound ASCII and emits complete lines. The buffer cap guards
    /// against a device or relay that never sends a CR/LF terminator.
    /// </summary>
    public sealed class LineSplitter
    {
        private const int MaxBuffer = 64 * 1024;
        private readonly StringBuilder _buffer = new StringBuilder();

        public List<string> Append(string chunk)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(chunk)) _buffer.Append(chunk);
            // Overflow discards the whole buffer, including any complete lines in this chunk, and
            // returns no lines.
            if (_buffer.Length > MaxBuffer)
            {
                _buffer.Length = 0; // runaway junk: unblock rather than grow unbounded
                return lines;
            }
            while (true)
            {
                var content = _buffer.ToString();
                // Any run of CR and LF ends a line, so CRLF, LFCR and blank lines all collapse,
                // and a line of only whitespace is skipped. For example, "a\r\n\r\nb" returns "a"
                // and leaves "b" buffered.
                int cut = content.IndexOfAny(new[] { '\r', '\n' });
                if (cut < 0) break;
                string line = content.Substring(0, cut);
                int next = cut;
                while (next < content.Length && (content[next] == '\r' || content[next] == '\n'))
                    next++;
                _buffer.Length = 0;
                _buffer.Append(content.Substring(next));
                if (line.Trim().Length > 0) lines.Add(line);
            }
            return lines;
        }

        public void Clear() => _buffer.Length = 0;
    }
}
