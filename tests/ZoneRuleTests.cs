/*
 * The zone's rules: a write resent until the board reports it, the ticks that choose the dial,
 * the temperature list or the On/Off control, the mode and fan lists, and the schedule's due
 * window, stored form and editor.
 */
using System;
using System.Linq;
using Crestron.RAD.Common.Enums;
using Evralin.ClimateSync.CrestronHome.Zone;
using Evralin.ClimateSync.Protocol;
using Xunit;
using static Evralin.ClimateSync.Tests.DriverFixture;

namespace Evralin.ClimateSync.Tests
{
    /// <summary>
    /// Each test drives its own GatewayRig; what went to the board is counted from the log's TX
    /// lines.
    /// </summary>
    public class ZoneRuleTests
    {
        [Fact]
        public void WriteIsResentUntilTheBoardReportsItAndGivenUpAfterFourTries()
        {
            using (var rig = GatewayRig.WithLounge())
            {
                var zone = rig.Zone(1);
                // A non-number is refused with this message, and nothing is sent.
                Assert.Equal("Setpoint must be a number", zone.WriteProperty("Setpoint", "warm").Message);

                // One send, then one resend for each of the four rows still reporting 21: five in
                // all, while the shown value stays 25.
                zone.WriteProperty("Setpoint", 25);
                for (int poll = 0; poll < 4; poll++) rig.Receive(GatewayRig.Row(1, 21));
                Assert.Equal(5, rig.Sent("ST1,250"));
                Assert.Equal(25, Value(zone, "Setpoint"));
                // A fifth disagreeing row gives up: no sixth send, and the value falls back to the
                // board's 21.
                rig.Receive(GatewayRig.Row(1, 21));
                Assert.Equal(5, rig.Sent("ST1,250"));
                Assert.Equal(21, Value(zone, "Setpoint"));

                zone.WriteProperty("Setpoint", 26);
                // Rows reporting 26 at once clear the write: one send only.
                rig.Receive(GatewayRig.Row(1, 26), GatewayRig.Row(1, 26));
                Assert.Equal(1, rig.Sent("ST1,260"));

                // Going back to the board's value before it reports the other change is sent
                // too, and the panel's echo of it leaves it pending.
                zone.WriteProperty("Setpoint", 24);
                zone.WriteProperty("Setpoint", 26);
                zone.WriteProperty("Setpoint", 26);
                rig.Receive(GatewayRig.Row(1, 24));
                Assert.Equal(3, rig.Sent("ST1,260"));
                // As with the setpoint, each goes back to the board's HEAT or AUTO while another
                // change is pending, so MODE1,1 and FS1,3 each go out once.
                zone.WriteProperty("HvacMode", "AC Cool");
                zone.WriteProperty("HvacMode", "AC Heat");
                zone.WriteProperty("FanSpeed", "High");
                zone.WriteProperty("FanSpeed", "Auto");
                Assert.Equal(1, rig.Sent("MODE1,1"));
                Assert.Equal(1, rig.Sent("FS1,3"));
            }
        }

        [Fact]
        public void TicksChooseTheDialTheListOrTheOnOffControl()
        {
            using (var rig = GatewayRig.WithLounge())
            {
                var zone = rig.Zone(1);
                // The dial shows by default.
                Assert.True((bool)Value(zone, "ShowThermostat"));
                zone.SetUserAttribute("zone-hotwater", true);
                Assert.False((bool)Value(zone, "ShowThermostat"));
                Assert.True((bool)Value(zone, "ShowSetpointList"));
                // With the list shown, a write of 30 through the dial property sends nothing.
                zone.WriteProperty("Setpoint", 30);
                Assert.Equal(0, rig.Sent("ST1,300"));

                // A "true" string counts as ticked, and the on/off control wins over the list even
                // with hot water still ticked.
                zone.SetUserAttribute("zone-onoff", "true");
                zone.SetUserAttribute("zone-onoff-name", "Towel Rail");
                Assert.True((bool)Value(zone, "ShowOnOff"));
                Assert.False((bool)Value(zone, "ShowSetpointList"));
                Assert.False((bool)Value(zone, "ShowModeAndFan"));
                Assert.Equal("Towel Rail", Value(zone, "OnOffLabel"));
                // Off sends OFF1.
                zone.WriteProperty("OnOffState", "Off");
                Assert.Equal(1, rig.Sent("OFF1"));
            }
        }

        [Fact]
        public void ModeAndFanListsFollowTicksAndRenames()
        {
            using (var rig = GatewayRig.WithLounge())
            {
                var zone = rig.Zone(1);
                // Board rename first, then a zone rename: the zone's name wins, and the current
                // HEAT mode shows as "UFH".
                rig.Protocol.SetUserAttribute("board-modename-heat", "Radiator");
                Assert.Contains("Radiator", Choices(zone, "HvacMode"));
                zone.SetUserAttribute("zone-modename-heat", "UFH");
                Assert.Contains("UFH", Choices(zone, "HvacMode"));
                Assert.DoesNotContain("Radiator", Choices(zone, "HvacMode"));
                Assert.Equal("UFH", Value(zone, "HvacMode"));

                // Unknown names are refused; "AC Cool" is still accepted and sends MODE1,0.
                Assert.Equal("Unknown HVAC mode: Sauna", zone.WriteProperty("HvacMode", "Sauna").Message);
                zone.WriteProperty("HvacMode", "AC Cool");
                Assert.Equal(1, rig.Sent("MODE1,0"));

                // An unticked mode or fan leaves both the live list and the editor's list.
                zone.SetUserAttribute("zone-mode-dry", false);
                zone.SetUserAttribute("zone-fan-top", false);
                Assert.DoesNotContain("AC Dry", Choices(zone, "HvacMode"));
                Assert.DoesNotContain("AC Dry", Choices(zone, "EditMode"));
                Assert.DoesNotContain("Top", Choices(zone, "FanSpeed"));
                Assert.DoesNotContain("Top", Choices(zone, "EditFan"));
            }
        }

        [Fact]
        public void ScheduleIsDueAfterTheStartMinuteUpToTheEndAndAnHourBack()
        {
            var schedule = new ClimateSyncSchedule();
            schedule.Add(new ScheduleEntry { Hour = 8, Minute = 1 });
            schedule.Add(new ScheduleEntry { Hour = 8, Minute = 3 });
            schedule.Add(new ScheduleEntry { Hour = 7, Minute = 0 });
            schedule.Add(new ScheduleEntry { Hour = 0, Minute = 0, DaysMask = 2 });
            // Disabled, so never due; the entries above use the default enabled state.
            schedule.Add(new ScheduleEntry { Hour = 10, Minute = 0, Enabled = false });
            DateTime monday = new DateTime(2026, 12, 14);
            Func<DateTime, DateTime, string> due = (from, to) => string.Join(",", schedule.Due(from, to).Select(e => e.TimeLabel));

            // Window from 08:00:30 to 08:03:10 holds both 08:01 and 08:03.
            Assert.Equal("08:01,08:03", due(monday.AddHours(8).AddSeconds(30), monday.AddHours(8).AddMinutes(3).AddSeconds(10)));
            // Starting exactly at 08:01 leaves it out; the end, 08:03, is included.
            Assert.Equal("08:03", due(monday.AddHours(8).AddMinutes(1), monday.AddHours(8).AddMinutes(3)));
            // The midnight after Monday is due: its day mask admits that day.
            Assert.Equal("00:00", due(monday.AddHours(24).AddSeconds(-30), monday.AddHours(24).AddSeconds(10)));
            // The next midnight is not: the mask excludes that day.
            Assert.Equal("", due(monday.AddHours(48).AddSeconds(-30), monday.AddHours(48).AddSeconds(10)));
            // From 06:00 to 08:30, 07:00 is missed: only the hour back from 08:30, to 07:30,
            // counts.
            Assert.Equal("08:01,08:03", due(monday.AddHours(6), monday.AddHours(8).AddMinutes(30)));
            // The disabled 10:00 entry stays out even inside its window.
            Assert.Equal("", due(monday.AddHours(10).AddSeconds(-30), monday.AddHours(10).AddSeconds(30)));
        }

        [Fact]
        public void ScheduleIsStoredByIdAndTheEditorRefusesBadValues()
        {
            var schedule = new ClimateSyncSchedule();
            // Hour 25 becomes 23, minute 75 becomes 59 and "Bogus" becomes Off; the short entry is
            // dropped.
            schedule.Deserialize("sched4|0|96|25|75|Bogus|High|19;short|1");
            // The next id is one past the highest held, 4 to 5.
            Assert.Equal("sched5", schedule.Add(null).Id);
            // The new entry is stored first, with defaults: enabled, mask 127, 07:00, RadiantHeat,
            // empty fan and setpoint.
            Assert.Equal("sched5|1|127|7|0|RadiantHeat||;sched4|0|96|23|59|Off|High|19", schedule.Serialize());

            using (var rig = GatewayRig.WithLounge())
            {
                var zone = rig.Zone(1);
                // The new entry is saved at once under its zone's key.
                zone.RunCommand("AddSchedule");
                Assert.Equal("sched1|1|127|7|0|Heat||", rig.Settings["climatesync-schedule-1"]);
                // Each bad edit is refused: the stored string is unchanged and the hour still
                // shows 07.
                zone.WriteProperty("EditHour", "25");
                zone.WriteProperty("EditMinute", "half past");
                zone.WriteProperty("EditDays", "Chosen days");
                zone.WriteProperty("EditMode", "Sauna");
                zone.WriteProperty("EditFan", "Breeze");
                zone.WriteProperty("EditSetpoint", "warm");
                Assert.Equal("sched1|1|127|7|0|Heat||", rig.Settings["climatesync-schedule-1"]);
                Assert.Equal("07", Value(zone, "EditHour"));

                // EditSchedule9 reports success, and the next edit still lands on sched1.
                Assert.Equal(OperationResultCode.Success, zone.RunCommand("EditSchedule9").Code);
                zone.WriteProperty("EditHour", "06");
                Assert.Equal("sched1|1|127|6|0|Heat||", rig.Settings["climatesync-schedule-1"]);
            }
        }
    }
}
