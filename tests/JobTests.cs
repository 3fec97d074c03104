/*
 * One test for each job in shared/JOBS.md, through the driver as the example joins it: the
 * gateway creating the zones, the zones writing through the gateway to the board stand-in. Results
 * are read where a user sees them: the zones' properties, the board, the log, the saved settings
 * and the trace file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClimateSync.BoardStandIn;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Evralin.ClimateSync.CrestronHome.Zone;
using Evralin.ClimateSync.Protocol;
using Xunit;
using static Evralin.ClimateSync.Tests.DriverFixture;

namespace Evralin.ClimateSync.Tests
{
    /// <summary>
    /// One DriverFixture is shared by every test here, so settings a test changes are set back
    /// before it returns, and lines the board received in other tests stay in Received.
    /// </summary>
    public class JobTests : IClassFixture<DriverFixture>
    {
        private readonly DriverFixture _driver;

        public JobTests(DriverFixture driver)
        {
            _driver = driver;
        }

        [Fact]
        public void Job01_ConnectByIpAddress()
        {
            // Waiting for a second ls after the first four lines proves those four were the
            // connect burst and not a later poll.
            Eventually(() => _driver.Received.Skip(4).Any(r => r.Value == "ls"), 15);
            var first = _driver.Received.Take(4).ToList();
            // On connect the driver sends i, NAMEL, ls and l in that order.
            Assert.Equal(new[] { "i", "NAMEL", "ls", "l" }, first.Select(r => r.Value));
            // The 8 s settle hold delays the first line; 7.9 to 9.5 s allows for timer slack.
            Assert.InRange((first[0].Key - _driver.ConnectedAt).TotalSeconds, 7.9, 9.5);
            // Four lines at 400 ms apart span three gaps, 1.2 s; the 0.7 s bound leaves room for
            // timing jitter.
            Assert.True((first[3].Key - first[0].Key).TotalSeconds >= 0.7, "one line per 400 ms");
        }

        [Fact]
        public void Job02_ConnectByHostName()
        {
            // A second platform on the same board port, set up by host name through ITcp2 instead
            // of an IPAddress.
            var platform = _driver.NewPlatform();
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Its own queue replaces the fixture's Log, so the online line checked below can only
            // come from this platform.
            platform.CustomLogger = log.Enqueue;
            ((ITcp2)platform.Capabilities.GetInterface(typeof(ITcp2))).Initialize("localhost", _driver.Port);
            platform.Connect();
            // Only the online report is awaited here; pairing is not.
            Eventually(() => log.Contains("[ClimateSync] Connection online"), 5);
            // Disconnect, then dispose the protocol, as the fixture's Dispose does.
            platform.Disconnect();
            platform.Protocol.Dispose();
        }

        [Fact]
        public void Job03_PairZones()
        {
            // Cast, not OfType: every paired device must be a zone, and any other type would
            // throw.
            var zones = _driver.Protocol.PairedDevices.Select(p => p.Device).Cast<ClimateSyncZoneDevice>().ToList();
            Assert.Equal(new[] { 1, 2, 3 }, zones.Select(z => z.ZoneNumber).OrderBy(n => n));
            // Names are sorted because the test does not fix pairing order.
            Assert.Equal(new[] { "Hall", "Lounge", "Study" }, zones.Select(z => (string)Value(z, "ZoneTitle")).OrderBy(n => n));
            // The board reports an upper limit of 35 for all three zones.
            Assert.All(zones, z => Assert.Equal(35, z.Properties.Single(p => p.Definition.Key == "Setpoint").Definition.MaxValue));
        }

        [Fact]
        public void Job04_BoardIdentity()
        {
            // The fixture's board has slave id 1 and rotary address 2, and the address wins, so
            // every id carries "m3".
            Assert.Equal(new[] { "climatesync-m3-zone-1", "climatesync-m3-zone-2", "climatesync-m3-zone-3" },
                         _driver.Protocol.PairedDevices.Select(p => p.Information.Id).OrderBy(id => id));
            Assert.Contains("M3 Lounge", _driver.Protocol.PairedDevices.Select(p => p.Information.Name));
            // The identity line is logged from the board's reply to i.
            Assert.Contains("[ClimateSync] Device: Stand-in Board MAC 02:00:00:00:00:01 Fw 1.0", _driver.Log);
        }

        [Fact]
        public void Job05_GatewaySettings()
        {
            var zone = _driver.Zone(1);
            // A board-wide rename replaces "AC Heat" in each zone's mode list; an empty value
            // brings the default name back.
            _driver.Platform.SetUserAttribute("board-modename-heat", "Radiator");
            Assert.Contains("Radiator", Choices(zone, "HvacMode"));
            Assert.DoesNotContain("AC Heat", Choices(zone, "HvacMode"));
            _driver.Platform.SetUserAttribute("board-modename-heat", "");
            Assert.Contains("AC Heat", Choices(zone, "HvacMode"));

            // The installer label overrides the detected M3 in display names until it is cleared.
            _driver.Platform.SetUserAttribute("climatesync-board-label", "M9");
            Assert.Contains("[ClimateSync] Board label is now 'M9'", _driver.Log);
            Assert.Equal("M9 Lounge", zone.PairedDisplayName);
            _driver.Platform.SetUserAttribute("climatesync-board-label", "");
            Assert.Equal("M3 Lounge", zone.PairedDisplayName);
        }

        [Fact]
        public void Job06_RememberPairedZones()
        {
            // Initialize without Connect: the paired list is rebuilt from the settings file alone,
            // which the fixture deletes before it pairs.
            var platform = _driver.NewPlatform();
            platform.Initialize(IPAddress.Parse("127.0.0.1"), _driver.Port);
            var restored = ((AGatewayProtocol)platform.Protocol).PairedDevices;
            Assert.Equal(_driver.Protocol.PairedDevices.Select(p => p.Information.Id).OrderBy(id => id),
                         restored.Select(p => p.Information.Id).OrderBy(id => id));
            // Never connected, so only the protocol needs disposing.
            platform.Protocol.Dispose();
        }

        [Fact]
        public void Job07_OfflineAndBack()
        {
            var zones = Enumerable.Range(1, 3).Select(_driver.Zone).ToList();
            // Stopping the board drops the link; every zone's tile must read Offline within 5 s.
            _driver.Board.Stop();
            Eventually(() => zones.All(z => (string)Value(z, "TileStatus") == "Offline"), 5);
            DateTime restarted = DateTime.Now;
            // Same port again; auto-reconnect, set by NewPlatform, leads to a fresh ls, which can
            // take the settle hold plus connect time, hence 20 s.
            _driver.Board.Start(_driver.Port);
            _driver.ExpectLine("ls", restarted, 20);
            // Once status flows again, no tile may still read Offline.
            Eventually(() => zones.All(z => (string)Value(z, "TileStatus") != "Offline"), 2);
        }

        [Fact]
        public void Job08_ZoneAlerts()
        {
            var zone = _driver.Zone(2);
            // The board now reports error E07 on zone 2; Refresh asks for status at once instead
            // of waiting for the next poll.
            _driver.Board.ApplySensorLine("2 error E07");
            zone.RunCommand("Refresh");
            Eventually(() => (string)Value(zone, "AlertText") == "Error E07", 5);
            Assert.True((bool)Value(zone, "AlertVisible"));
            // The alert summary line in the log names the zone by its title.
            Assert.Contains(_driver.Log, l => l.StartsWith("[ClimateSync] Zone alerts: ") && l.Contains("Hall: Error E07"));

            // Four dashes clear the error, and AlertText goes back to empty.
            _driver.Board.ApplySensorLine("2 error ----");
            zone.RunCommand("Refresh");
            Eventually(() => (string)Value(zone, "AlertText") == "", 5);
        }

        [Fact]
        public void Job09_DiagnosticTrace()
        {
            // The trace file is appended across runs, so only the text after the last "trace
            // opened" header is checked.
            string trace = System.IO.File.ReadAllText(ClimateSyncDiag.ResolvedPath);
            trace = trace.Substring(trace.LastIndexOf("---- ClimateSync trace opened", StringComparison.Ordinal));
            Assert.Contains("M3  connected; asked for identity, status and settings", trace);
            // "limits known" appears because both limits arrived before zone 1 paired.
            Assert.Contains("pairing zone 1 'Lounge' range 5-35 (limits known)", trace);
            Assert.Contains("M3  TX> NAMEL", trace);
        }

        [Fact]
        public void Job10_ShowTheZone()
        {
            var zone = _driver.Zone(2);
            // Answer feeds commands to the board directly, bypassing the driver: zone 2 on, mode 1
            // and fan 3, which show below as "AC Heat" and "Auto".
            _driver.Board.Answer("ON2");
            _driver.Board.Answer("MODE2,1");
            _driver.Board.Answer("FS2,3");
            _driver.Board.ApplySensorLine("2 room 18.5");
            // The trailing asterisk on the floor reading raises the floor limit / filter warning
            // asserted below.
            _driver.Board.ApplySensorLine("2 floor 22.5*");
            zone.RunCommand("Refresh");
            Eventually(() => (string)Value(zone, "CurrentTempText") == "18.5°C", 5);
            Assert.Equal(18.5, Value(zone, "CurrentTemperature"));
            Assert.Equal("22.5°C", Value(zone, "FloorTempText"));
            // The tile joins the mode's name and the room temperature.
            Assert.Equal("AC Heat • 18.5°C", Value(zone, "TileStatus"));
            Assert.Equal("AC Heat", Value(zone, "HvacMode"));
            Assert.Equal("Auto", Value(zone, "FanSpeed"));
            Assert.Equal("Heating", Value(zone, "CurrentTempLabel"));
            Assert.Equal("#icHeatingRegular", Value(zone, "ModeIcon"));
            Assert.Contains("Calling", (string)Value(zone, "StatusText"));
            Assert.Contains("Room 18.5C | Floor 22.5C", (string)Value(zone, "StatusText"));
            Assert.Equal("Floor limit / filter warning", Value(zone, "AlertText"));

            // Sets the floor and room readings back, 20.0 being the room value other tests start
            // from.
            _driver.Board.ApplySensorLine("2 floor -");
            _driver.Board.ApplySensorLine("2 room 20.0");
        }

        [Fact]
        public void Job11_SetpointOnTheDial()
        {
            var zone = _driver.Zone(1);
            DateTime since = DateTime.Now;
            // The new value shows at once, before the board confirms it.
            Assert.Equal(OperationResultCode.Success, zone.WriteProperty("Setpoint", 23).Code);
            Assert.Equal(23, Value(zone, "Setpoint"));
            // The setpoint goes out in tenths: 23 becomes ST1,230.
            _driver.ExpectLine("ST1,230", since);
            // Asking the board itself confirms the zone is on with setpoint 23.
            Assert.StartsWith("ZONE1 ON ON HEAT AUTO 23 ", _driver.Board.Answer("ls"));
        }

        [Fact]
        public void Job12_SetpointFromTheTemperatureList()
        {
            var zone = _driver.Zone(3);
            // The hot-water tick swaps the dial for a list; "24°C" chosen there is sent as
            // ST3,240.
            zone.SetUserAttribute("zone-hotwater", true);
            Assert.True((bool)Value(zone, "ShowSetpointList"));
            DateTime since = DateTime.Now;
            Assert.Equal(OperationResultCode.Success, zone.WriteProperty("SetpointText", "24°C").Code);
            _driver.ExpectLine("ST3,240", since);
            zone.SetUserAttribute("zone-hotwater", false);
        }

        [Fact]
        public void Job13_ModeByDisplayName()
        {
            var zone = _driver.Zone(1);
            // A zone-level rename of dry; writing the new name sends mode 3.
            zone.SetUserAttribute("zone-modename-dry", "Drying");
            Assert.Contains("Drying", Choices(zone, "HvacMode"));
            DateTime since = DateTime.Now;
            Assert.Equal(OperationResultCode.Success, zone.WriteProperty("HvacMode", "Drying").Code);
            Assert.Equal("Drying", Value(zone, "HvacMode"));
            _driver.ExpectLine("MODE1,3", since);
            zone.SetUserAttribute("zone-modename-dry", "");
        }

        [Fact]
        public void Job14_FanSpeed()
        {
            var zone = _driver.Zone(1);
            DateTime since = DateTime.Now;
            // High is fan speed 2 on the board.
            Assert.Equal(OperationResultCode.Success, zone.WriteProperty("FanSpeed", "High").Code);
            Assert.Equal("High", Value(zone, "FanSpeed"));
            _driver.ExpectLine("FS1,2", since);
        }

        [Fact]
        public void Job15_OnOffZone()
        {
            var zone = _driver.Zone(3);
            // The on/off tick hides mode and fan; Off sends OFF3, while On is sent as MODE3,5, not
            // as an ON line.
            zone.SetUserAttribute("zone-onoff", true);
            Assert.True((bool)Value(zone, "ShowOnOff"));
            Assert.False((bool)Value(zone, "ShowModeAndFan"));
            DateTime since = DateTime.Now;
            zone.WriteProperty("OnOffState", "Off");
            _driver.ExpectLine("OFF3", since);
            zone.WriteProperty("OnOffState", "On");
            _driver.ExpectLine("MODE3,5", since);
            zone.SetUserAttribute("zone-onoff", false);
        }

        [Fact]
        public void Job16_ZoneSettings()
        {
            var zone = _driver.Zone(1);
            // Unticking removes the option from both the live list and the schedule editor's list;
            // ticking restores it.
            zone.SetUserAttribute("zone-mode-combined", false);
            zone.SetUserAttribute("zone-fan-verylow", false);
            Assert.DoesNotContain("Combined Heat", Choices(zone, "HvacMode"));
            Assert.DoesNotContain("Combined Heat", Choices(zone, "EditMode"));
            Assert.DoesNotContain("Very Low", Choices(zone, "FanSpeed"));
            zone.SetUserAttribute("zone-mode-combined", true);
            zone.SetUserAttribute("zone-fan-verylow", true);
            Assert.Contains("Combined Heat", Choices(zone, "HvacMode"));
            Assert.Contains("Very Low", Choices(zone, "FanSpeed"));
        }

        [Fact]
        public void Job17_RefreshCommand()
        {
            var zone = _driver.Zone(1);
            // A regular poll comes first; after the new reading, Refresh must bring it within 2 s.
            _driver.ExpectLine("ls", DateTime.Now, 12);
            _driver.Board.ApplySensorLine("1 room 17.5");
            Assert.Equal(OperationResultCode.Success, zone.RunCommand("Refresh").Code);
            Eventually(() => (string)Value(zone, "CurrentTempText") == "17.5°C", 2);
        }

        [Fact]
        public void Job18_UiDefinition()
        {
            var zone = _driver.Zone(1);
            // Loads the zone's UI definition from the UiDefinitions folder in the test output; its
            // root must be uidefinition.
            string xml = zone.LoadUiDefinition(System.IO.Path.Combine(AppContext.BaseDirectory, "UiDefinitions"));
            Assert.Equal("uidefinition", System.Xml.Linq.XDocument.Parse(xml).Root.Name.LocalName);
            // Each property key must appear exactly once as a {Key} placeholder.
            foreach (var property in zone.Properties)
                Assert.Single(Regex.Matches(xml, "\\{" + property.Definition.Key + "\\}"));
            // Refresh, AddSchedule, DeleteSchedule and EditSchedule1 to EditSchedule8 must each be
            // bound exactly once.
            var commands = new List<string> { "Refresh", "AddSchedule", "DeleteSchedule" };
            commands.AddRange(Enumerable.Range(1, 8).Select(n => "EditSchedule" + n));
            foreach (string command in commands)
                Assert.Single(Regex.Matches(xml, "\"command:" + command + "\""));
        }

        [Fact]
        public void Job19_SequenceOperations()
        {
            var zone = _driver.Zone(2);
            DateTime since = DateTime.Now;
            // Called as methods, not property writes: Auto is MODE2,2, Low is FS2,0, 19 is
            // ST2,190. Only that each line arrives is checked, not their order.
            zone.SetMode("Auto");
            zone.SetFanSpeed("Low");
            zone.SetSetpointCelsius(19);
            zone.TurnOff();
            foreach (string line in new[] { "MODE2,2", "FS2,0", "ST2,190", "OFF2" })
                _driver.ExpectLine(line, since);
        }

        [Fact]
        public void Job20_ScheduleEditing()
        {
            var zone = _driver.Zone(1);
            // The new entry takes slot 1; unset, the mode defaults to heat, shown as "AC Heat".
            zone.RunCommand("AddSchedule");
            zone.WriteProperty("EditHour", "05");
            zone.WriteProperty("EditMinute", "45");
            zone.WriteProperty("EditDays", "Weekend");
            zone.WriteProperty("EditSetpoint", "18°C");
            Assert.True((bool)Value(zone, "SchedVisible1"));
            Assert.Equal("05:45   AC Heat 18°C", Value(zone, "SchedLabel1"));
            Assert.Equal("Weekend", Value(zone, "SchedStatus1"));

            // A platform that never connects reads the same schedule back from the settings file.
            var platform = _driver.NewPlatform();
            platform.Initialize(IPAddress.Parse("127.0.0.1"), _driver.Port);
            var again = Zone((AGatewayProtocol)platform.Protocol, 1);
            Assert.Equal("05:45   AC Heat 18°C", Value(again, "SchedLabel1"));
            Assert.Equal("Weekend", Value(again, "SchedStatus1"));
            platform.Protocol.Dispose();

            // Deleting keeps the setting key but stores an empty string under it.
            zone.RunCommand("DeleteSchedule");
            Assert.False((bool)Value(zone, "SchedVisible1"));
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(SettingsFile));
            Assert.Equal("", saved["climatesync-schedule-1"]);
        }

        [Fact]
        public void Job21_ScheduleRunning()
        {
            var zone = _driver.Zone(2);
            // Aims at the next minute, or the one after if fewer than 10 s remain: at 10:00:50 it
            // is 10:02, 70 s ahead, within the 100 s wait below.
            DateTime at = DateTime.Now.AddMinutes(DateTime.Now.Second >= 50 ? 2 : 1);
            zone.RunCommand("AddSchedule");
            zone.WriteProperty("EditSetpoint", "26°C");
            zone.WriteProperty("EditFan", "Medium");
            zone.WriteProperty("EditHour", at.Hour.ToString("00"));
            zone.WriteProperty("EditMinute", at.Minute.ToString("00"));
            DateTime since = DateTime.Now;
            _driver.ExpectLine("ST2,260", since, 100);
            // Medium is fan speed 1, and the default heat mode goes out as MODE2,1.
            _driver.ExpectLine("FS2,1", since);
            _driver.ExpectLine("MODE2,1", since);
            zone.RunCommand("DeleteSchedule");
        }

        [Fact]
        public void Job22_ReadTheBoardsOutput()
        {
            // No network: the board's replies go straight into a controller. It has slave id 4 and
            // rotary address 3.
            var board = new Board(new[] { "Kitchen", "Bath" }, 4, 3);
            board.ApplySensorLine("2 error E02");
            var controller = new ClimateSyncController();
            ControllerIdentity identity = null;
            string alerts = null;
            controller.IdentityUpdated += i => identity = i;
            controller.AlertsChanged += a => alerts = a;
            // Each reply is handed over as one block, as a single receive would bring it.
            foreach (string command in new[] { "i", "NAMEL", "l", "ls" }) controller.OnDataReceived(board.Answer(command));

            Assert.Equal("Stand-in Board", identity.DeviceName);
            Assert.Equal("02:00:00:00:00:04", identity.Mac);
            Assert.Equal("4", identity.ModbusSlaveId);
            Assert.Equal("1.0", identity.FirmwareVersion);
            Assert.Equal(3, identity.SwaAddress);
            ZoneStatus kitchen = controller.GetZoneSnapshot(1);
            Assert.Equal("Kitchen", kitchen.Name);
            Assert.Equal(HvacMode.Heat, kitchen.Mode);
            Assert.Equal(FanSpeed.Auto, kitchen.Fan);
            Assert.Equal(21, kitchen.SetpointC);
            // A room reading of 20 with limits 5-35 are the board's defaults for an in-use zone.
            Assert.Equal(20, kitchen.RoomTempC);
            Assert.Equal(5, kitchen.SetpointMinC);
            Assert.Equal(35, kitchen.SetpointMaxC);
            Assert.True(kitchen.Relay);
            // Only two names were given, so zone 3 is not in use.
            Assert.False(controller.GetZoneSnapshot(3).InUse);
            // Zone 2's error E02 shows in the summary under its name, Bath.
            Assert.Equal("Bath: Error E02", alerts);
        }

        [Fact]
        public void Job23_BuildTheBoardsCommands()
        {
            var board = new Board(new[] { "Kitchen", "Bath" }, 1, 0);
            var controller = new ClimateSyncController();
            // SendLine carries each command to the board and its reply back, so each change is in
            // place before the call returns.
            controller.SendLine = line => controller.OnDataReceived(board.Answer(line));
            // Before SetConnected nothing goes out: the board still reports zone 1 on and in HEAT.
            controller.SetZoneMode(1, HvacMode.Off);
            Assert.StartsWith("ZONE1 ON ON HEAT", board.Answer("ls"));

            controller.SetConnected(true);
            // Off then Cool: the snapshot ends on and in Cool, so Cool turns the zone back on.
            controller.SetZoneMode(1, HvacMode.Off);
            controller.SetZoneMode(1, HvacMode.Cool);
            // 23.4 ends as a setpoint of 23.
            controller.SetZoneSetpoint(1, 23.4);
            controller.SetZoneFanSpeed(1, FanSpeed.VeryLow);
            // The raw OFF2 reaches the board; RequestStatus brings zone 2's off state into the
            // snapshot.
            controller.SendRawCommand("OFF2");
            controller.RequestStatus();

            ZoneStatus kitchen = controller.GetZoneSnapshot(1);
            Assert.True(kitchen.PowerOn);
            Assert.Equal(HvacMode.Cool, kitchen.Mode);
            Assert.Equal(23, kitchen.SetpointC);
            Assert.Equal(FanSpeed.VeryLow, kitchen.Fan);
            Assert.False(controller.GetZoneSnapshot(2).PowerOn);
        }
    }
}
