/*
 * The protocol library's rules: how ClimateSyncController reads the board's lines into zone
 * snapshots, identity and relay events, and how it builds the board's commands.
 */
using System.Collections.Generic;
using Evralin.ClimateSync.Protocol;
using Xunit;

namespace Evralin.ClimateSync.Tests
{
    /// <summary>
    /// Tests ClimateSyncController by pushing board text through OnDataReceived and checking the
    /// events it raises and what GetZoneSnapshot returns. One chunk may carry several CRLF-ended
    /// lines. Feed subscribes to ZoneUpdated before any text arrives, so every zone update is
    /// captured in order. Commands are captured by pointing SendLine at a list's Add, and the test
    /// expects none until SetConnected(true) has been called.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Builds a fresh controller, collects its ZoneUpdated events in updates, and feeds each
        /// line on its own with a CRLF ending appended.
        /// </summary>
        private static ClimateSyncController Feed(List<ZoneStatus> updates, params string[] lines)
        {
            var controller = new ClimateSyncController();
            controller.ZoneUpdated += updates.Add;
            foreach (string line in lines) controller.OnDataReceived(line + "\r\n");
            return controller;
        }

        [Fact]
        public void ZoneRowsReadRelayFanReadingsAndUse()
        {
            var updates = new List<ZoneStatus>();
            var controller = Feed(updates,
                "ZONE1 ON ON HEAT VERY LOW 21 20.5 0 - - ----",
                "ZONE2 OFF COOL AUTO 22 23.0 19.5* - - E07",
                "ZONE3 Not in use",
                "ZONE4 ON HEAT AUTO 21");

            // Four rows give only three updates: the ZONE4 row, which stops after the setpoint, is
            // expected to raise none.
            Assert.Equal(new[] { 1, 2, 3 }, updates.ConvertAll(u => u.ZoneNumber));
            ZoneStatus one = controller.GetZoneSnapshot(1);
            Assert.True(one.Relay);
            Assert.Equal(HvacMode.Heat, one.Mode);
            Assert.Equal(FanSpeed.VeryLow, one.Fan);
            Assert.Equal(21, one.SetpointC);
            Assert.Equal(20.5, one.RoomTempC);
            Assert.Null(one.FloorTempC);
            Assert.False(one.HasError);
            Assert.Equal(HvacAction.Heating, one.Action);

            ZoneStatus two = controller.GetZoneSnapshot(2);
            // ZONE2's row has a single ON/OFF word, which is read as power, so Relay is left null.
            Assert.Null(two.Relay);
            Assert.False(two.PowerOn);
            Assert.Equal(HvacMode.Off, two.Mode);
            Assert.Equal(19.5, two.FloorTempC);
            Assert.True(two.FloorAlert);
            Assert.Equal("Error E07; Floor limit / filter warning", two.AlertText);

            // A "Not in use" row sets InUse to false, while zone 4, whose row was never read in
            // full, leaves it null.
            Assert.False(controller.GetZoneSnapshot(3).InUse);
            Assert.Null(controller.GetZoneSnapshot(4).InUse);
        }

        [Fact]
        public void LimitRegistersRaiseOnlyWholeRanges()
        {
            var updates = new List<ZoneStatus>();
            var controller = Feed(updates, "135: 16");
            // A lone 135 register sets zone 1's minimum without raising an event.
            Assert.Empty(updates);
            Assert.Equal(16, controller.GetZoneSnapshot(1).SetpointMinC);

            controller.OnDataReceived("136: 30\r\n135: 31\r\n");
            // Exactly one event follows 136, which completes the range; the later 135: 31 raises
            // no event and does not change zone 1's minimum.
            ZoneStatus update = Assert.Single(updates);
            Assert.Equal(30, update.SetpointMaxC);
            Assert.Equal(16, controller.GetZoneSnapshot(1).SetpointMinC);
        }

        [Fact]
        public void IdentityAndRelayLinesRaiseTheirEvents()
        {
            var controller = new ClimateSyncController();
            ControllerIdentity identity = null;
            bool? pump = null, boiler = null;
            controller.IdentityUpdated += i => identity = i;
            controller.SystemRelaysUpdated += (p, b) => { pump = p; boiler = b; };

            controller.OnDataReceived("ClimateSync Name: Plant Room\r\nMAC: 02-ab-00-00-00-01\r\nModbus Slave ID: 3\r\n"
                                      + "FW: 2.1\r\n27: 4\r\nPump relay: ON  Boiler relay: OFF\r\n");

            Assert.Equal("Plant Room", identity.DeviceName);
            // The MAC is expected with its dashes turned into colons and in upper case.
            Assert.Equal("02:AB:00:00:00:01", identity.Mac);
            Assert.Equal("3", identity.ModbusSlaveId);
            Assert.Equal("2.1", identity.FirmwareVersion);
            Assert.Equal(4, identity.SwaAddress);
            Assert.True(pump);
            Assert.False(boiler);
        }

        [Fact]
        public void AlertSummaryIsRaisedOnlyWhenItChanges()
        {
            var controller = new ClimateSyncController();
            var summaries = new List<string>();
            controller.AlertsChanged += summaries.Add;

            controller.OnDataReceived("Zone 2 Name: Hall\r\nZONE2 ON HEAT AUTO 21 20.0 - - - E07\r\n");
            controller.OnDataReceived("ZONE2 ON HEAT AUTO 21 20.0 - - - E07\r\n");
            controller.OnDataReceived("ZONE2 ON HEAT AUTO 21 20.0 - - - ----\r\n");

            // The repeated identical row raises nothing, and clearing the error raises an empty
            // summary; the name from the Name line prefixes the alert.
            Assert.Equal(new[] { "Hall: Error E07", "" }, summaries);
        }

        [Fact]
        public void CommandsFollowTheDialect()
        {
            var sent = new List<string>();
            var controller = new ClimateSyncController { SendLine = sent.Add };
            controller.SetZoneSetpoint(3, 22);
            Assert.Empty(sent);

            controller.SetConnected(true);
            // Registers 335 and 336 give zone 3's limits, as 135 and 136 do for zone 1; the
            // out-of-range setpoints 4 and 40 are expected as ST3,6 and ST3,300.
            controller.OnDataReceived("335: 6\r\n336: 30\r\n");
            controller.SetZoneSetpoint(3, 21.5);
            controller.SetZoneSetpoint(3, 4);
            controller.SetZoneSetpoint(3, 40);
            controller.SetZoneMode(3, HvacMode.Heat);
            controller.SetZoneMode(3, HvacMode.Cool);
            controller.SetZoneMode(3, HvacMode.Off);
            controller.SetZoneFanSpeed(3, FanSpeed.High);

            // The seven calls made after connecting are expected to send eight lines, so one of
            // the mode calls sends two.
            Assert.Equal(new[] { "ST3,220", "ST3,6", "ST3,300", "ON3", "MODE3,1", "MODE3,0", "OFF3", "FS3,2" }, sent);
        }
    }
}
