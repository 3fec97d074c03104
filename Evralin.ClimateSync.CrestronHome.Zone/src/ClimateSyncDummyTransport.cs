/*
 * The zone device's transport. The gateway talks to the board for every zone, so this one never
 * connects, sends nothing and receives nothing.
 */
using System;
using Crestron.RAD.Common.Transports;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// A transport that goes nowhere, for a device whose traffic runs through its gateway.
    /// </summary>
    public class ClimateSyncDummyTransport : ISerialTransport
    {
        /// <summary>Never raised.</summary>
        public event Action<string> DataReceived { add { } remove { } }

        /// <summary>Never raised.</summary>
        public event Action<bool> ConnectionChanged { add { } remove { } }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>Drops the text: the gateway sends for the zone.</summary>
        public void Send(string text)
        {
        }
    }
}
