/*
 * Stand-in for a ClimateSync board (not the real board). It keeps eight zones and answers the
 * board's terminal dialect from that state: the status table, identity, names and settings, and
 * the commands that change a zone. Console lines change a zone as its sensors would. It listens
 * on 127.0.0.1 only, takes any number of connections, and reports each line it receives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ClimateSync.BoardStandIn
{
    /// <summary>
    /// The board: its zones, its identity and its TCP listener.
    /// </summary>
    public sealed class Board
    {
        public const int ZoneCount = 8;

        /// <summary>Mode words by the value MODE takes.</summary>
        private static readonly string[] ModeWords = { "COOL", "HEAT", "AUTO", "DRY", "HAUX", "FAN", "HH" };

        /// <summary>Fan words by the value FS takes.</summary>
        private static readonly string[] FanWords = { "LOW", "MEDIUM", "HIGH", "AUTO", "TOP", "VERY LOW" };

        private static readonly Regex PowerCommand = new Regex(@"^(ON|OFF)([1-8])$");
        private static readonly Regex ValueCommand = new Regex(@"^(MODE|ST|FS)([1-8]),(\d+)$");
        private static readonly Regex ConsoleLine = new Regex(@"^([1-8])\s+(room|floor|error|name|inuse)\s+(.+)$");

        private readonly object _lock = new object();
        private readonly Zone[] _zones = new Zone[ZoneCount];
        private readonly int _slaveId;
        private readonly int _swa;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        /// <summary>Zones 1..n take the names and are in use; the rest are not.</summary>
        public Board(IList<string> zoneNames, int slaveId, int swa)
        {
            for (int i = 0; i < ZoneCount; i++)
            {
                _zones[i] = new Zone { InUse = i < zoneNames.Count, Name = i < zoneNames.Count ? zoneNames[i] : "" };
            }
            _slaveId = slaveId;
            _swa = swa;
        }

        /// <summary>Each line received from a connection.</summary>
        public event Action<string> LineReceived;

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one. Returns the port.</summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            var listener = _listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>Stops listening and closes every connection.</summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients) client.Close();
                _clients.Clear();
            }
        }

        /// <summary>The reply to one received line, lines ending in CR LF.</summary>
        public string Answer(string line)
        {
            line = line.Trim();
            var reply = new StringBuilder();
            lock (_lock)
            {
                if (line == "ls")
                {
                    for (int n = 1; n <= ZoneCount; n++) reply.Append(Row(n)).Append("\r\n");
                }
                else if (line == "i")
                {
                    reply.Append("ClimateSync Name: Stand-in Board\r\n")
                         .AppendFormat(CultureInfo.InvariantCulture, "MAC: 02:00:00:00:00:{0:X2}\r\n", _slaveId)
                         .AppendFormat(CultureInfo.InvariantCulture, "Modbus Slave ID: {0}\r\n", _slaveId)
                         .Append("FW: 1.0\r\n");
                }
                else if (line == "NAMEL")
                {
                    for (int n = 1; n <= ZoneCount; n++)
                        if (_zones[n - 1].InUse) reply.AppendFormat(CultureInfo.InvariantCulture, "Zone {0} Name: {1}\r\n", n, _zones[n - 1].Name);
                }
                else if (line == "l")
                {
                    reply.AppendFormat(CultureInfo.InvariantCulture, "27: {0}\r\n", _swa);
                    for (int n = 1; n <= ZoneCount; n++)
                    {
                        if (!_zones[n - 1].InUse) continue;
                        reply.AppendFormat(CultureInfo.InvariantCulture, "{0}35: {1}\r\n{0}36: {2}\r\n", n, _zones[n - 1].Min, _zones[n - 1].Max);
                    }
                }
                else if (!Apply(line))
                {
                    reply.Append("ERR ").Append(line).Append("\r\n");
                }
            }
            return reply.ToString();
        }

        /// <summary>
        /// A console line: "n room t", "n floor t", "n error code", "n name text" or
        /// "n inuse on|off". False when it is none of these.
        /// </summary>
        public bool ApplySensorLine(string line)
        {
            Match m = ConsoleLine.Match(line.Trim());
            if (!m.Success) return false;
            string value = m.Groups[3].Value.Trim();
            lock (_lock)
            {
                Zone zone = _zones[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1];
                switch (m.Groups[2].Value)
                {
                    case "room":
                        double room;
                        zone.Room = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out room) ? room : (double?)null;
                        break;
                    case "floor": zone.Floor = value; break;
                    case "error": zone.Error = value; break;
                    case "name": zone.Name = value; break;
                    default:
                        if (value != "on" && value != "off") return false;
                        zone.InUse = value == "on";
                        break;
                }
            }
            return true;
        }

        /// <summary>A command that changes a zone; false when the line is not one.</summary>
        private bool Apply(string line)
        {
            Match m = PowerCommand.Match(line);
            if (m.Success)
            {
                _zones[int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1].On = m.Groups[1].Value == "ON";
                return true;
            }
            m = ValueCommand.Match(line);
            if (!m.Success) return false;
            Zone zone = _zones[int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1];
            int value;
            if (!int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out value)) return false;
            switch (m.Groups[1].Value)
            {
                case "MODE":
                    if (value >= ModeWords.Length) return false;
                    zone.Mode = value;
                    break;
                case "FS":
                    if (value >= FanWords.Length) return false;
                    zone.Fan = value;
                    break;
                default:
                    // 80 and above are tenths of a degree, below that whole degrees.
                    zone.Setpoint = value >= 80 ? value / 10.0 : value;
                    break;
            }
            return true;
        }

        private string Row(int n)
        {
            Zone zone = _zones[n - 1];
            if (!zone.InUse) return "ZONE" + n + " Not in use";
            // Heat, Auto, HAUX and HH call for heat while the room is below the setpoint.
            bool heating = zone.Mode == 1 || zone.Mode == 2 || zone.Mode == 4 || zone.Mode == 6;
            bool relay = zone.On && heating && zone.Room.HasValue && zone.Room.Value < zone.Setpoint;
            return string.Format(CultureInfo.InvariantCulture, "ZONE{0} {1} {2} {3} {4} {5:0.#} {6} {7} - - {8}",
                                 n, zone.On ? "ON" : "OFF", relay ? "ON" : "OFF", ModeWords[zone.Mode], FanWords[zone.Fan],
                                 zone.Setpoint, zone.Room.HasValue ? zone.Room.Value.ToString("0.0", CultureInfo.InvariantCulture) : "-",
                                 zone.Floor, zone.Error);
        }

        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stop closed the listener.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var pending = new StringBuilder();
                byte[] buffer = new byte[1024];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.Latin1.GetString(buffer, 0, count));
                    string text = pending.ToString();
                    int end;
                    while ((end = text.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                    {
                        string line = text.Substring(0, end).Trim();
                        text = text.Substring(end + 1);
                        if (line.Length == 0) continue;
                        LineReceived?.Invoke(line);
                        byte[] reply = Encoding.Latin1.GetBytes(Answer(line));
                        stream.Write(reply, 0, reply.Length);
                    }
                    pending.Clear().Append(text);
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException)
            {
                // The connection closed.
            }
            finally
            {
                lock (_clients) _clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>One zone's state, as its wall unit and sensors report it.</summary>
        private sealed class Zone
        {
            public string Name;
            public bool InUse;
            public bool On = true;
            public int Mode = 1;
            public int Fan = 3;
            public double Setpoint = 21;
            public double? Room = 20.0;
            public string Floor = "-";
            public string Error = "----";
            public int Min = 5;
            public int Max = 35;
        }
    }
}
