/*
 * Turns the controller's inbound text into a model of eight zones, an identity record and two
 * relay flags, and turns zone changes made by callers into short outbound commands. Received
 * chunks go through LineSplitter, then ProcessLine tries each complete line against a fixed
 * sequence of patterns and updates state under _lock. Every change is copied with Clone while the
 * lock is held, and the copy is handed to the events after the lock is released, so listeners
 * never hold the live zone or identity objects. Outbound commands all pass through Send, which
 * drops them until SetConnected(true) has been called and otherwise hands them to the SendLine
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evralin.ClimateSync.Protocol
{
    /// <summary>
    /// Encapsulates the CCC-CSS (Terminal) serial dialect - default TCP port 10102.
    ///
    /// <para><b>Zone addressing:</b> UI Zone 1-8; device id = (SWA*10)+zone.
    /// Typical single gateway: SWA=0, ids 1-8.</para>
    ///
    /// <para><b>SWA (param 27):</b> Board rotary address.
    /// Ids that do not match the SWA offset fall back to 1-8.</para>
    /// </summary>
    public sealed class ClimateSyncController
    {
        /// <summary>
        /// Zones are numbered 1-8 throughout the public API, while _zones is indexed by zone minus
        /// one.
        /// </summary>
        public const int ZoneCount = 8;
        public const int DefaultTcpPort = 10102;
        /// <summary>
        /// A register address, not a value: a "27: n" line reports the board rotary address n.
        /// </summary>
        public const int SwaParam = 27;
        /// <summary>
        /// Per-zone limit registers are addressed as zone*100 plus this number, so 335 is the lower
        /// limit of zone 3; see TryApplyRegister.
        /// </summary>
        public const int SetpointMinParam = 35;
        public const int SetpointMaxParam = 36;
        public const int DecidegreeThreshold = 80;

        /// <summary>
        /// Guards every field below, including the splitter. Events are raised only after it is
        /// released, but SendLine and Log can run while it is held.
        /// </summary>
        private readonly object _lock = new object();
        private readonly LineSplitter _lineSplitter = new LineSplitter();
        private readonly ZoneStatus[] _zones = new ZoneStatus[ZoneCount];
        private readonly ControllerIdentity _identity = new ControllerIdentity();

        private bool _connected;
        private bool _pumpRelay;
        private bool _boilerRelay;
        private int _swaAddress;
        /// <summary>
        /// Controller-wide limits in degrees C, used by SetZoneSetpoint only for a bound that the
        /// zone has not reported through its own registers.
        /// </summary>
        private double _setpointMinC = 5;
        private double _setpointMaxC = 35;
        /// <summary>
        /// The last text passed to AlertsChanged, kept so that an unchanged summary is not raised
        /// again.
        /// </summary>
        private string _lastAlertSummary = "";

        public ClimateSyncController()
        {
            for (int z = 0; z < ZoneCount; z++)
                _zones[z] = new ZoneStatus(z + 1);
        }

        /// <summary>Outbound line sink.</summary>
        public Action<string> SendLine { get; set; }

        /// <summary>Diagnostic log sink.</summary>
        public Action<string> Log { get; set; }

        public event Action<ZoneStatus> ZoneUpdated;
        public event Action<ControllerIdentity> IdentityUpdated;
        public event Action<bool, bool> SystemRelaysUpdated;
        public event Action<string> AlertsChanged;

        public int SwaAddress
        {
            get { lock (_lock) return _swaAddress; }
            // Out-of-range values are clamped, so 20 becomes 15. ZoneIndexFromDeviceId reads this
            // value to map incoming device ids.
            set { lock (_lock) _swaAddress = Clamp(value, 0, 15); }
        }

        public double SetpointMinC { get { lock (_lock) return _setpointMinC; } }
        public double SetpointMaxC { get { lock (_lock) return _setpointMaxC; } }

        public void SetSetpointRange(double minC, double maxC)
        {
            lock (_lock)
            {
                // Reversed bounds are swapped rather than rejected, so (30, 10) stores a minimum
                // of 10 and a maximum of 30.
                if (minC > maxC) { double t = minC; minC = maxC; maxC = t; }
                _setpointMinC = minC;
                _setpointMaxC = maxC;
            }
        }

        public bool IsConnected { get { lock (_lock) return _connected; } }

        public void SetConnected(bool connected)
        {
            List<ZoneStatus> snapshots;
            lock (_lock)
            {
                _connected = connected;
                // Discarding the partial line on disconnect keeps a fragment from one session from
                // being joined onto the first data of the next.
                if (!connected) _lineSplitter.Clear();
                // Every zone is announced again because ZoneIsOnline depends on _connected, even
                // though no zone data has changed.
                snapshots = SnapshotAllZones();
            }
            foreach (var z in snapshots) RaiseZoneUpdated(z);
        }

        public bool ZoneIsOnline(int zone)
        {
            // An InUse of null, meaning the zone has never reported, still counts as online. Only
            // an explicit "not in use" row takes a connected zone offline.
            lock (_lock)
                return _connected && ValidZone(zone)
                       && _zones[zone - 1].InUse != false;
        }

        public void OnDataReceived(string data)
        {
            List<string> lines;
            // Only the buffer append runs under the lock. The lines are parsed afterwards, and
            // ProcessLine takes the lock again for each update.
            lock (_lock) lines = _lineSplitter.Append(data);
            foreach (var line in lines)
            {
                // Each line is handled on its own: a malformed line, such as a zone number too
                // large for int.Parse, is logged and the remaining lines are still processed.
                try { ProcessLine(line); }
                catch (Exception e) { Debug("Parse error: " + e.Message + " on line: " + line); }
            }
        }

        public ZoneStatus GetZoneSnapshot(int zone)
        {
            // Returns a copy so that callers cannot change the model, and returns null for a zone
            // outside 1-8.
            lock (_lock) return ValidZone(zone) ? _zones[zone - 1].Clone() : null;
        }

        public ControllerIdentity GetIdentity()
        {
            lock (_lock) return _identity.Clone();
        }

        public bool PumpRelay { get { lock (_lock) return _pumpRelay; } }
        public bool BoilerRelay { get { lock (_lock) return _boilerRelay; } }

        public void RequestStatus() { Send("ls"); }

        /// <summary>Requests the identity rows ("i") and the name list ("NAMEL").</summary>
        public void RequestIdentity()
        {
            Send("i");
            Send("NAMEL");
        }

        public void RequestSettings() { Send("l"); }

        /// <summary>Zone (1-8) to wire device id (1-8).</summary>
        public int DeviceZoneId(int zone) => zone;

        /// <summary>
        /// Off is sent as OFF plus the zone number. Any other mode needs a number from
        /// ModeDeviceValues and, if the zone is powered off, an ON command first. For example, Heat
        /// on powered-off zone 2 sends "ON2" and then "MODE2,1". The local zone is updated straight
        /// away, without waiting for a confirming zone row.
        /// </summary>
        public bool SetZoneMode(int zone, HvacMode mode)
        {
            if (!ValidZone(zone)) return false;
            ZoneStatus snapshot;
            lock (_lock)
            {
                var z = _zones[zone - 1];
                if (mode == HvacMode.Off)
                {
                    Send("OFF" + DeviceZoneId(zone));
                    z.PowerOn = false;
                    z.Mode = HvacMode.Off;
                }
                else
                {
                    // A mode missing from the table returns false before anything is sent or
                    // changed.
                    if (!ClimateSyncCatalog.ModeDeviceValues.TryGetValue(mode, out int dev))
                        return false;
                    if (!z.PowerOn)
                    {
                        Send("ON" + DeviceZoneId(zone));
                        z.PowerOn = true;
                    }
                    Send("MODE" + DeviceZoneId(zone) + "," + dev);
                    z.Mode = mode;
                }
                z.Recalculate();
                snapshot = z.Clone();
            }
            RaiseZoneUpdated(snapshot);
            return true;
        }

        /// <summary>
        /// Sends tenths of a degree when celsius*10 reaches DecidegreeThreshold,
        /// otherwise whole degrees.
        /// </summary>
        public static string FormatSetpoint(int celsius)
        {
            // For example, 8 gives 80, which meets the threshold and is sent as "80", while 7
            // gives 70 and is sent as "7". Every negative input falls below the threshold and is
            // sent in whole degrees.
            int dec = celsius * 10;
            return (dec >= DecidegreeThreshold ? dec : celsius).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds half away from zero, clamps the result into the zone's limits and sends it as
        /// ST&lt;zone&gt;,&lt;value&gt;. With limits of 5-35, 21.5 rounds to 22, is sent for zone 3
        /// as "ST3,220", and 22 is stored as the setpoint.
        /// </summary>
        public bool SetZoneSetpoint(int zone, double celsius)
        {
            if (!ValidZone(zone)) return false;
            ZoneStatus snap;
            lock (_lock)
            {
                var z = _zones[zone - 1];
                // Each bound falls back on its own, so a zone that has reported only its lower
                // limit still uses the controller-wide upper limit.
                double lo = z.SetpointMinC ?? _setpointMinC;
                double hi = z.SetpointMaxC ?? _setpointMaxC;
                int c = (int)Clamp(Math.Round(celsius, MidpointRounding.AwayFromZero), lo, hi);
                Send("ST" + DeviceZoneId(zone) + "," + FormatSetpoint(c));
                z.SetpointC = c;
                z.Recalculate();
                snap = z.Clone();
            }
            RaiseZoneUpdated(snap);
            return true;
        }

        public bool SetZoneFanSpeed(int zone, FanSpeed fan)
        {
            if (!ValidZone(zone)) return false;
            ZoneStatus snap;
            lock (_lock)
            {
                // The lookup happens before Send, so an unmapped speed changes nothing. High on
                // zone 3 goes out as "FS3,2".
                if (!ClimateSyncCatalog.FanDeviceValues.TryGetValue(fan, out int dev))
                    return false;
                Send("FS" + DeviceZoneId(zone) + "," + dev);
                var z = _zones[zone - 1];
                z.Fan = fan;
                snap = z.Clone();
            }
            RaiseZoneUpdated(snap);
            return true;
        }

        public void SendRawCommand(string command) { Send(command); }

        /// <summary>
        /// Null becomes an empty string, and otherwise only the surrounding whitespace is removed.
        /// </summary>
        public static string CleanZoneName(string raw) => raw == null ? string.Empty : raw.Trim();

        // --- Inbound line processing -----------------------------------

        private void ProcessLine(string line)
        {
            // Patterns are tried in a fixed order and the first one that consumes the line wins:
            // zone row, numeric register, zone name, device name, MAC, Modbus id, firmware banner,
            // version, relays, and finally error logging. A register line that TryApplyRegister
            // rejects falls through to the later patterns.
            line = (line ?? string.Empty).Trim();
            if (line.Length == 0) return;
            Debug("RX< " + line);

            // Requires digits directly after "ZONE". "Zone 1 Name: ..." has a space at that point,
            // so it is handled by ZoneNameRegex instead.
            var zoneRow = ZoneRowRegex.Match(line);
            if (zoneRow.Success)
            {
                ParseZoneRow(int.Parse(zoneRow.Groups[1].Value, CultureInfo.InvariantCulture), zoneRow.Groups[2].Value);
                return;
            }

            var register = RegisterRegex.Match(line);
            if (register.Success && TryApplyRegister(int.Parse(register.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(register.Groups[2].Value, CultureInfo.InvariantCulture)))
                return;

            var zoneName = ZoneNameRegex.Match(line);
            if (zoneName.Success)
            {
                // The number is a device id and is mapped through the SWA offset. An id that
                // cannot be mapped still consumes the line, with no effect.
                int? zi = ZoneIndexFromDeviceId(int.Parse(zoneName.Groups[1].Value, CultureInfo.InvariantCulture));
                if (zi.HasValue)
                {
                    ZoneStatus changed = null;
                    lock (_lock)
                    {
                        var z = _zones[zi.Value - 1];
                        string name = CleanZoneName(zoneName.Groups[2].Value);
                        // The event is raised only when the trimmed name differs from the stored
                        // one.
                        if (z.Name != name) { z.Name = name; changed = z.Clone(); }
                    }
                    if (changed != null) RaiseZoneUpdated(changed);
                }
                return;
            }

            var csName = CsNameRegex.Match(line);
            if (csName.Success)
            {
                UpdateIdentity(id => id.DeviceName = csName.Groups[1].Value.Trim());
                return;
            }
            // MacRegex is not anchored, so it is tried only on lines that mention MAC. The match
            // is uppercased and its dashes are turned into colons.
            if (line.ToUpperInvariant().Contains("MAC"))
            {
                var mac = MacRegex.Match(line);
                if (mac.Success)
                {
                    UpdateIdentity(id => id.Mac = mac.Groups[1].Value.ToUpperInvariant().Replace('-', ':'));
                    return;
                }
            }
            var slave = ModbusRegex.Match(line);
            if (slave.Success)
            {
                UpdateIdentity(id => id.ModbusSlaveId = slave.Groups[1].Value);
                return;
            }
            var fwBanner = FwBannerRegex.Match(line);
            if (fwBanner.Success)
            {
                UpdateIdentity(id => id.FirmwareVersion = fwBanner.Groups[1].Value.Trim());
                return;
            }
            // FwVersionRegex is tried only on lines that contain VERSION, and only after the FW
            // banner form has failed to match.
            if (line.ToUpperInvariant().Contains("VERSION"))
            {
                var fw = FwVersionRegex.Match(line);
                if (fw.Success)
                {
                    UpdateIdentity(id => id.FirmwareVersion = fw.Groups[1].Value);
                    return;
                }
            }

            // Pump and boiler can appear on the same line. Each flag is set only if its own
            // pattern matched, any value other than ON means off, and the event always carries
            // both current values.
            var pump = PumpRegex.Match(line);
            var boiler = BoilerRegex.Match(line);
            if (pump.Success || boiler.Success)
            {
                bool p, b;
                lock (_lock)
                {
                    if (pump.Success) _pumpRelay = pump.Groups[1].Value.ToUpperInvariant() == "ON";
                    if (boiler.Success) _boilerRelay = boiler.Groups[1].Value.ToUpperInvariant() == "ON";
                    p = _pumpRelay;
                    b = _boilerRelay;
                }
                SystemRelaysUpdated?.Invoke(p, b);
                return;
            }

            // Unrecognised lines are ignored, except that lines starting with ERR are logged.
            if (line.ToUpperInvariant().StartsWith("ERR", StringComparison.Ordinal))
                Debug("Device error response: " + line);
        }

        /// <summary>Tokens: * = alert suffix, - = no value.</summary>
        internal static double? ParseTempToken(string token, out bool alert)
        {
            // For example, "21.5*" gives 21.5 with alert set, "-" or an empty token gives null
            // with no alert, and a token without a leading number gives null but still reports an
            // asterisk.
            alert = false;
            if (string.IsNullOrEmpty(token) || token == "-") return null;
            alert = token.IndexOf('*') >= 0;
            var m = Regex.Match(token, @"^(-?\d+\.?\d*)");
            if (!m.Success) return null;
            return double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v : (double?)null;
        }

        private bool TryApplyRegister(int address, int value)
        {
            // Addresses below 100 are system registers, and only 27 with a value of 0-15 is
            // accepted. That value is stored on the identity, while the SwaAddress used for id
            // mapping is left unchanged. Returning false lets ProcessLine try the other patterns.
            if (address < 100)
            {
                if (address != SwaParam || value < 0 || value > 15) return false;
                UpdateIdentity(id => id.SwaAddress = value);
                Debug(string.Format(CultureInfo.InvariantCulture, "Board rotary address {0} (M{1})", value, value + 1));
                return true;
            }
            // For example, address 335 gives register 35, the lower limit, for zone 3, while 935
            // gives zone 9 and is rejected.
            int regNo = address % 100;
            if (regNo != SetpointMinParam && regNo != SetpointMaxParam) return false;
            int zone = address / 100;
            if (zone < 1 || zone > ZoneCount || value < 0 || value > 120) return false;

            ZoneStatus snap = null;
            lock (_lock)
            {
                var z = _zones[zone - 1];
                double? lo = regNo == SetpointMinParam ? value : z.SetpointMinC;
                double? hi = regNo == SetpointMaxParam ? value : z.SetpointMaxC;
                // A pair whose upper bound is at or below the lower bound is discarded but still
                // reported as handled, so the earlier limits stay in place.
                if (lo != null && hi != null && hi <= lo.Value) return true;
                if (z.SetpointMinC == lo && z.SetpointMaxC == hi) return true;
                z.SetpointMinC = lo;
                z.SetpointMaxC = hi;
                // A single known limit is stored, but the event waits until both are known, so
                // listeners only ever see a complete range.
                if (lo != null && hi != null) snap = z.Clone();
            }
            if (snap == null) return true;
            Debug(string.Format(CultureInfo.InvariantCulture, "Zone {0} setpoint limits {1}-{2}C", zone, snap.SetpointMinC, snap.SetpointMaxC));
            RaiseZoneUpdated(snap);
            return true;
        }

        private void ParseZoneRow(int deviceId, string rest)
        {
            int? zoneIdx = ZoneIndexFromDeviceId(deviceId);
            if (!zoneIdx.HasValue) return;
            int zone = zoneIdx.Value;
            ZoneStatus snap;
            lock (_lock)
            {
                var z = _zones[zone - 1];
                // A "not in use" row marks the zone offline and leaves all of its other fields as
                // they were.
                if (rest.ToLowerInvariant().Contains("not in use"))
                {
                    z.InUse = false;
                    z.Recalculate();
                    snap = z.Clone();
                }
                else
                {
                    string[] t = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Rows that are too short, or whose first token is not ON or OFF, are ignored
                    // without an event.
                    if (t.Length < 9) return;
                    string power = t[0].ToUpperInvariant();
                    if (power != "ON" && power != "OFF") return;
                    // The layout is power, an optional relay ON/OFF, mode, fan (one or two words),
                    // then setpoint, room, floor, RC and AC temperatures, then an error code. For
                    // example, "ON ON HEAT VERY LOW 21 20.5 0 - - ----" sets the relay to true,
                    // joins the fan into "VERY LOW", reads setpoint 21 and room 20.5, treats floor
                    // 0 as null, leaves RC and AC null, and stores the error as "----".
                    int i = 1;
                    bool? relay = null;
                    string r = t.Length > i ? t[i].ToUpperInvariant() : null;
                    if (r == "ON" || r == "OFF")
                    {
                        relay = (r == "ON");
                        i++;
                    }
                    string modeTok = t[i++];
                    string fanTok = t[i];
                    // A two-word fan speed is detected by trying the joined pair, so a one-word
                    // fan leaves the next token for the setpoint.
                    if (i + 1 < t.Length
                        && ClimateSyncCatalog.TryParseDeviceFanToken(fanTok + " " + t[i + 1], out _))
                    {
                        fanTok = fanTok + " " + t[i + 1];
                        i++;
                    }
                    i++;
                    // After the fan there must be five temperature tokens plus the error token.
                    if (t.Length < i + 6) return;
                    double? setpoint = ParseTempToken(t[i], out _);
                    double? room = ParseTempToken(t[i + 1], out _);
                    double? floor = ParseTempToken(t[i + 2], out bool fAlert);
                    double? rc = ParseTempToken(t[i + 3], out _);
                    double? ac = ParseTempToken(t[i + 4], out _);
                    string err = t.Length > i + 5 ? t[i + 5] : "----";

                    // A zero reading counts as no reading. When absent, room and setpoint keep
                    // their last values, while floor, RC and AC are overwritten, including with
                    // null.
                    if (room == 0) room = null;
                    if (floor == 0) floor = null;
                    if (rc == 0) rc = null;
                    if (ac == 0) ac = null;

                    z.InUse = true;
                    z.PowerOn = power == "ON";
                    z.Relay = relay;
                    // Power off forces Off. An unknown mode token on a powered zone keeps the
                    // current mode, or switches to Auto if the zone was Off.
                    if (!z.PowerOn)
                    {
                        z.Mode = HvacMode.Off;
                    }
                    else if (ClimateSyncCatalog.TryParseDeviceModeToken(modeTok, out var m))
                    {
                        z.Mode = m;
                    }
                    else if (z.Mode == HvacMode.Off)
                    {
                        z.Mode = HvacMode.Auto;
                    }
                    if (ClimateSyncCatalog.TryParseDeviceFanToken(fanTok, out var f)) z.Fan = f;
                    if (setpoint != null) z.SetpointC = setpoint;
                    if (room != null) z.RoomTempC = room;
                    z.FloorTempC = floor;
                    z.RcTempC = rc;
                    z.AcTempC = ac;
                    z.FloorAlert = fAlert;
                    z.ErrorCode = err;
                    z.Recalculate();
                    snap = z.Clone();
                }
            }
            RaiseZoneUpdated(snap);
            // Alerts are recomputed after every zone row, including "not in use" rows, which drop
            // that zone from the summary.
            RefreshAlerts();
        }

        /// <summary>device = SWA*10 + zone, so zone = device - SWA*10.</summary>
        public int? ZoneIndexFromDeviceId(int id)
        {
            // For example, with SwaAddress 2, id 23 gives zone 3. Id 5 gives -15, so it falls back
            // to zone 5. Id 35 gives 15, and since 35 is not in 1-8 either, the result is null.
            int v = id - SwaAddress * 10;
            if (v >= 1 && v <= ZoneCount) return v;
            if (id >= 1 && id <= ZoneCount) return id;
            return null;
        }

        private void RefreshAlerts()
        {
            string summary;
            lock (_lock)
            {
                var parts = new List<string>();
                for (int i = 1; i <= ZoneCount; i++)
                {
                    var z = _zones[i - 1];
                    // Zones marked not in use are left out. An unnamed zone is labelled by its
                    // number, as in "Zone 4: " followed by its AlertText, and the entries are
                    // joined with "; ".
                    if (z.InUse != false && z.HasAlert)
                    {
                        string label = string.IsNullOrEmpty(z.Name) ? "Zone " + i : z.Name;
                        parts.Add(label + ": " + z.AlertText);
                    }
                }
                summary = string.Join("; ", parts.ToArray());
                // Returns while still holding the lock, so an unchanged summary raises nothing.
                // Because _lastAlertSummary starts equal to the summary of no alerts, the first
                // event fires only once an alert appears.
                if (summary == _lastAlertSummary) return;
                _lastAlertSummary = summary;
            }
            AlertsChanged?.Invoke(summary);
        }

        private List<ZoneStatus> SnapshotAllZones()
        {
            var list = new List<ZoneStatus>(ZoneCount);
            for (int i = 0; i < ZoneCount; i++) list.Add(_zones[i].Clone());
            return list;
        }

        private void UpdateIdentity(Action<ControllerIdentity> mutate)
        {
            ControllerIdentity snapshot;
            lock (_lock)
            {
                // The change and the copy are made under one lock, and IdentityUpdated then fires
                // on every call, whether or not any value actually changed.
                mutate(_identity);
                snapshot = _identity.Clone();
            }
            IdentityUpdated?.Invoke(snapshot);
        }

        private void RaiseZoneUpdated(ZoneStatus snapshot)
        {
            if (snapshot != null) ZoneUpdated?.Invoke(snapshot);
        }

        private void Send(string command)
        {
            // Blank commands are dropped silently, and commands sent while disconnected are logged
            // and dropped. The lock is re-entrant, so the IsConnected check works for callers that
            // already hold _lock, and in that case SendLine runs with the lock held.
            command = (command ?? string.Empty).Trim();
            if (command.Length == 0) return;
            if (!IsConnected)
            {
                Debug("Not connected; dropping command: " + command);
                return;
            }
            Debug("TX> " + command);
            SendLine?.Invoke(command);
        }

        private void Debug(string message) => Log?.Invoke(message);

        private static bool ValidZone(int zone) => zone >= 1 && zone <= ZoneCount;
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        // --- Regex (compiled once) -------------------------------------
        private static readonly Regex ZoneRowRegex = new Regex(@"^[Zz][Oo][Nn][Ee](\d+)\s+(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches a whole line of the form "address: value", with an address of up to five digits
        /// and a value that may be negative, such as "27: 3" or "335:16".
        /// </summary>
        private static readonly Regex RegisterRegex = new Regex(@"^(\d{1,5})\s*:\s*(-?\d+)$", RegexOptions.Compiled);
        private static readonly Regex ZoneNameRegex = new Regex(@"^[Zz][Oo][Nn][Ee]\s+(\d+)\s+[Nn][Aa][Mm][Ee]\s*:\s*(.*)$", RegexOptions.Compiled);
        private static readonly Regex CsNameRegex = new Regex(@"^[Cc]limate[Ss]ync\s+[Nn]ame\s*:\s*(.*)$", RegexOptions.Compiled);
        private static readonly Regex MacRegex = new Regex(@"([0-9A-Fa-f]{2}[:\-][0-9A-Fa-f]{2}[:\-][0-9A-Fa-f]{2}[:\-][0-9A-Fa-f]{2}[:\-][0-9A-Fa-f]{2}[:\-][0-9A-Fa-f]{2})", RegexOptions.Compiled);
        private static readonly Regex ModbusRegex = new Regex(@"[Mm]odbus\s+[Ss]lave\s+ID\s*:\s*(\d+)", RegexOptions.Compiled);
        private static readonly Regex FwBannerRegex = new Regex(@"^[Ff][Ww]\.?\s*:\s*(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Captures the final run of word, dot, bracket and dash characters that follows "version"
        /// at the end of the line.
        /// </summary>
        private static readonly Regex FwVersionRegex = new Regex(@"[Vv]ersion\s*:?\s*([\w\.\(\)\-]+)$", RegexOptions.Compiled);
        private static readonly Regex PumpRegex = new Regex(@"[Pp]ump\s+[Rr]elay\s*:\s*([A-Za-z]+)", RegexOptions.Compiled);
        private static readonly Regex BoilerRegex = new Regex(@"[Bb]oiler\s+[Rr]elay\s*:\s*([A-Za-z]+)", RegexOptions.Compiled);
    }
}
