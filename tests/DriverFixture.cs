/*
 * The driver as the example joins it: the board stand-in started in-process on a free loopback
 * port, ClimateSyncPlatform created with logging on and connected to it by IP address, and its
 * zones paired. The connect-and-pair cost (the 8 s settle hold) is paid once for every job test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClimateSync.BoardStandIn;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Evralin.ClimateSync.CrestronHome;
using Evralin.ClimateSync.CrestronHome.Zone;
using Xunit;

namespace Evralin.ClimateSync.Tests
{
    public sealed class DriverFixture : IDisposable
    {
        public const string SettingsFile = "ClimateSyncPlatform.settings.json";

        private readonly List<KeyValuePair<DateTime, string>> _received = new List<KeyValuePair<DateTime, string>>();

        public DriverFixture()
        {
            System.IO.File.Delete(SettingsFile);
            Board = new Board(new[] { "Lounge", "Hall", "Study" }, 1, 2);
            Board.LineReceived += line => { lock (_received) _received.Add(new KeyValuePair<DateTime, string>(DateTime.Now, line)); };
            Port = Board.Start(0);

            Platform = NewPlatform();
            Platform.Initialize(IPAddress.Parse("127.0.0.1"), Port);
            ConnectedAt = DateTime.Now;
            Platform.Connect();
            Eventually(() => Protocol.PairedDevices.Count == 3, 30);
        }

        public Board Board { get; private set; }
        public int Port { get; private set; }
        public ClimateSyncPlatform Platform { get; private set; }
        public DateTime ConnectedAt { get; private set; }
        public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();

        public AGatewayProtocol Protocol
        {
            get { return (AGatewayProtocol)Platform.Protocol; }
        }

        /// <summary>A platform as the example creates it, logging to <see cref="Log"/>.</summary>
        public ClimateSyncPlatform NewPlatform()
        {
            return new ClimateSyncPlatform { EnableLogging = true, EnableAutoReconnect = true, CustomLogger = Log.Enqueue };
        }

        /// <summary>The lines the board received, with when.</summary>
        public List<KeyValuePair<DateTime, string>> Received
        {
            get { lock (_received) return _received.ToList(); }
        }

        public static ClimateSyncZoneDevice Zone(AGatewayProtocol protocol, int zone)
        {
            return protocol.PairedDevices.Select(p => p.Device).OfType<ClimateSyncZoneDevice>().Single(d => d.ZoneNumber == zone);
        }

        public ClimateSyncZoneDevice Zone(int zone)
        {
            return Zone(Protocol, zone);
        }

        /// <summary>A property's value as the host shows it.</summary>
        public static object Value(AExtensionDevice device, string key)
        {
            return device.Properties.Single(p => p.Definition.Key == key).CommittedValue;
        }

        /// <summary>The choices a list property offers.</summary>
        public static List<object> Choices(AExtensionDevice device, string key)
        {
            return device.Properties.Single(p => p.Definition.Key == key).Definition.AvailableValues.Select(v => v.Value).ToList();
        }

        public static void Eventually(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(100);
            Assert.True(condition(), "not met within " + seconds + " s");
        }

        /// <summary>Waits for the board to receive <paramref name="line"/> after <paramref name="since"/>.</summary>
        public void ExpectLine(string line, DateTime since, double seconds = 3)
        {
            Eventually(() => Received.Any(r => r.Key >= since && r.Value == line), seconds);
        }

        public void Dispose()
        {
            Platform.Disconnect();
            Platform.Protocol.Dispose();
            Board.Stop();
        }
    }
}
