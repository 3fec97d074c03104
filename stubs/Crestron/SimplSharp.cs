/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): the timer the driver schedules its
 * work with, over System.Threading.Timer, and the address type that ITcp.Initialize takes.
 */
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>What a <see cref="CTimer"/> calls, with the object it was given.</summary>
    public delegate void CTimerCallback(object userObject);

    /// <summary>
    /// Calls back once after a delay, or each period after it. Reset arms it again, also after it
    /// has fired.
    /// </summary>
    public sealed class CTimer : IDisposable
    {
        private readonly Timer _timer;
        private readonly long _periodMs;

        /// <summary>Calls back once, after <paramref name="dueTimeMs"/>.</summary>
        public CTimer(CTimerCallback callback, long dueTimeMs)
            : this(callback, null, dueTimeMs, Timeout.Infinite)
        {
        }

        /// <summary>Calls back once with <paramref name="userObject"/>, after <paramref name="dueTimeMs"/>.</summary>
        public CTimer(CTimerCallback callback, object userObject, long dueTimeMs)
            : this(callback, userObject, dueTimeMs, Timeout.Infinite)
        {
        }

        /// <summary>Calls back after <paramref name="dueTimeMs"/>, then every <paramref name="periodMs"/>.</summary>
        public CTimer(CTimerCallback callback, object userObject, long dueTimeMs, long periodMs)
        {
            _periodMs = periodMs;
            _timer = new Timer(_ => callback(userObject), null, dueTimeMs, periodMs);
        }

        /// <summary>Starts the count again from now, keeping the period.</summary>
        public void Reset(long dueTimeMs)
        {
            _timer.Change(dueTimeMs, _periodMs);
        }

        /// <summary>Stops the timer for good.</summary>
        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>An IPv4 or IPv6 address.</summary>
    public sealed class IPAddress
    {
        private readonly System.Net.IPAddress _address;

        private IPAddress(System.Net.IPAddress address)
        {
            _address = address;
        }

        /// <summary>Reads a dotted or colon address; throws FormatException on anything else.</summary>
        public static IPAddress Parse(string text)
        {
            return new IPAddress(System.Net.IPAddress.Parse(text));
        }

        /// <summary>The address in its usual text form.</summary>
        public override string ToString()
        {
            return _address.ToString();
        }
    }
}
