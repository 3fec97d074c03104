/*
 * The gateway protocol on a transport the test drives in place of the board's TCP link, with the
 * host's settings store kept in memory. Rule tests feed it the board's lines directly and read
 * what it would send from its log, so they need not wait for the 8 s settle hold.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Crestron.RAD.Common.Transports;
using Evralin.ClimateSync.CrestronHome;
using Evralin.ClimateSync.CrestronHome.Zone;

namespace Evralin.ClimateSync.Tests
{
    internal sealed class GatewayRig : ISerialTransport, IDisposable
    {
        public GatewayRig(string roster = null)
        {
            if (roster != null) Settings["climatesync-roster"] = roster;
            Protocol = new ClimateSyncPlatformProtocol(this, 1)
            {
                EnableLogging = true,
                CustomLogger = Log.Enqueue,
                LoadSetting = key => Settings.TryGetValue(key, out object value) ? value : null,
                StoreSetting = (key, value) => Settings[key] = value,
            };
            Protocol.RestorePairedZones();
        }

        public event Action<string> DataReceived;
        public event Action<bool> ConnectionChanged;

        public ClimateSyncPlatformProtocol Protocol { get; private set; }
        public ConcurrentDictionary<string, object> Settings { get; } = new ConcurrentDictionary<string, object>();
        public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> Written { get; } = new ConcurrentQueue<string>();

        /// <summary>Connected, with zone 1 "Lounge" paired at limits 5-35 and set to 21.</summary>
        public static GatewayRig WithLounge()
        {
            var rig = new GatewayRig();
            rig.Start();
            rig.Receive("Modbus Slave ID: 1", "Zone 1 Name: Lounge", Row(1, 21), "135: 5", "136: 35");
            return rig;
        }

        /// <summary>A status row for an in-use zone in HEAT with the given setpoint.</summary>
        public static string Row(int zone, int setpoint)
        {
            return "ZONE" + zone + " ON OFF HEAT AUTO " + setpoint + " 20.0 - - - ----";
        }

        public void Receive(params string[] lines)
        {
            DataReceived?.Invoke(string.Join("\r\n", lines) + "\r\n");
        }

        public ClimateSyncZoneDevice Zone(int zone)
        {
            return DriverFixture.Zone(Protocol, zone);
        }

        /// <summary>How often the controller put <paramref name="line"/> out for the board.</summary>
        public int Sent(string line)
        {
            return Log.Count(l => l == "[ClimateSync] TX> " + line);
        }

        public void Start()
        {
            ConnectionChanged?.Invoke(true);
        }

        public void Stop()
        {
            ConnectionChanged?.Invoke(false);
        }

        public void Send(string text)
        {
            Written.Enqueue(text.TrimEnd());
        }

        public void Dispose()
        {
            Protocol.Dispose();
        }
    }
}
