/*
 * The gateway's rules: when a zone pairs, the saved roster and what restore skips, the board
 * label's precedence and its effect on paired ids, and the grace period and poll interval.
 */
using System.Linq;
using System.Threading;
using Evralin.ClimateSync.CrestronHome.Zone;
using Xunit;
using static Evralin.ClimateSync.Tests.DriverFixture;

namespace Evralin.ClimateSync.Tests
{
    /// <summary>
    /// Each test builds its own GatewayRig or board config, so nothing here shares state with the
    /// job tests' fixture or needs the TCP link.
    /// </summary>
    public class GatewayRuleTests
    {
        [Fact]
        public void PairingWaitsForLabelNameAndBothLimits()
        {
            using (var rig = new GatewayRig())
            {
                rig.Start();
                // Zone 2 reports its row, name and both limits (235 and 236), but no slave id has
                // come yet, so it cannot pair without a board label.
                rig.Receive(GatewayRig.Row(2, 21), "Zone 2 Name: Hall", "235: 5", "236: 30");
                // Slave id 4 gives the label, yet zone 1 still lacks a name and zone 3 has only
                // its lower limit 335, so neither pairs.
                rig.Receive("Modbus Slave ID: 4", GatewayRig.Row(1, 21), "135: 5", "136: 30", GatewayRig.Row(3, 21), "Zone 3 Name: Study", "335: 5");
                Assert.Empty(rig.Protocol.PairedDevices);

                // The name completes zone 1, and zone 2's row, arriving after the label, pairs it
                // too; both ids carry the label lowercased, "m4".
                rig.Receive("Zone 1 Name: Lounge", GatewayRig.Row(2, 21));
                Assert.Equal(new[] { "climatesync-m4-zone-1", "climatesync-m4-zone-2" },
                             rig.Protocol.PairedDevices.Select(p => p.Information.Id));
                // The roster is the label, a bar, then zone:min:max=name entries joined by
                // semicolons.
                Assert.Equal("M4|1:5:30=Lounge;2:5:30=Hall", rig.Settings["climatesync-roster"]);

                // A later rename updates the paired device's name and the saved roster in place;
                // no second device appears.
                rig.Receive("Zone 1 Name: Snug");
                Assert.Equal("M4 Snug", rig.Protocol.PairedDevices[0].Information.Name);
                Assert.Equal("M4|1:5:30=Snug;2:5:30=Hall", rig.Settings["climatesync-roster"]);
            }
        }

        [Fact]
        public void RestoreRebuildsSavedZonesAndSkipsIncompleteEntries()
        {
            // Zone 2 has no limits and "x" is no number; zone 9 is skipped as well, so only zones
            // 1 and 3 come back.
            using (var rig = new GatewayRig("M4|1:16:30=Lounge;2=Hall;x:5:35=Bad;9:5:35=Nine;3:5:35=Study"))
            {
                Assert.Equal(new[] { "climatesync-m4-zone-1", "climatesync-m4-zone-3" },
                             rig.Protocol.PairedDevices.Select(p => p.Information.Id));
                var setpoint = rig.Zone(1).Properties.Single(p => p.Definition.Key == "Setpoint").Definition;
                // Restored limits come from the roster, 16-30 here, not the 5-35 that other zones
                // get.
                Assert.Equal(16, setpoint.MinValue);
                Assert.Equal(30, setpoint.MaxValue);

                rig.Start();
                rig.Receive("Zone 1 Name: Lounge", GatewayRig.Row(1, 21), "135: 16", "136: 30");
                // The board's matching report for restored zone 1 makes no duplicate: the count
                // stays at 2.
                Assert.Equal(2, rig.Protocol.PairedDevices.Count);

                // A zone pairing before the board reports a restored zone's limits keeps them.
                rig.Receive("Zone 2 Name: Hall", GatewayRig.Row(2, 21), "235: 5", "236: 30");
                // Zone 2 is appended after the restored entries, and zone 3 keeps the 5:35 it was
                // restored with though the board never reported it.
                Assert.Equal("M4|1:16:30=Lounge;3:5:35=Study;2:5:30=Hall", rig.Settings["climatesync-roster"]);
            }
        }

        [Fact]
        public void BoardLabelTakesInstallerThenRotaryAddressThenSlaveId()
        {
            // Board config and zone are used without a protocol, so the label rules are seen
            // alone.
            var board = new ClimateSyncBoardConfig();
            var zone = new ClimateSyncZoneDevice(2, "Hall", board, null);
            Assert.Equal("climatesync-zone-2", zone.PairedId);
            Assert.False(board.LabelSettled);

            // True means the label changed; the paired id then gains the "m5" segment.
            Assert.True(board.ApplyDetectedSlaveId("5"));
            Assert.Equal("climatesync-m5-zone-2", zone.PairedId);
            // Rotary address 2 shows as M3 and outranks the slave id: a later id 7 returns false
            // and the label stays M3.
            Assert.True(board.ApplyDetectedSwa(2));
            Assert.False(board.ApplyDetectedSlaveId("7"));
            Assert.Equal("M3", board.Label);

            // The installer label is trimmed, and in the id lowercased with its space removed; the
            // display name keeps "North 2".
            board.SetInstallerLabel(" North 2 ");
            Assert.False(board.ApplyDetectedSwa(4));
            Assert.Equal("climatesync-north2-zone-2", zone.PairedId);
            Assert.Equal("North 2 Hall", zone.PairedDisplayName);
            // Clearing it falls back to rotary address 4, applied while the installer label was
            // set, which shows as M5.
            board.SetInstallerLabel("");
            Assert.Equal("M5", board.Label);
        }

        [Fact]
        public void UnpairedZoneIsAskedForEachPollAndPairedWhenGraceEnds()
        {
            using (var rig = new GatewayRig())
            {
                // One second is asked for, but the ls count below shows polling at a 3 s floor.
                rig.Protocol.SetUserAttribute("climatesync-poll-interval", "1");
                rig.Start();
                // Zone 2 reports only a row, with no name or limits, so it waits rather than
                // pairing.
                rig.Receive("Modbus Slave ID: 1", GatewayRig.Row(2, 21));
                Thread.Sleep(40000);
                Assert.Empty(rig.Protocol.PairedDevices);
                // While zone 2 is unpaired, each poll asks for the names (NAMEL) and settings (l)
                // again.
                Assert.True(rig.Written.Count(l => l == "NAMEL") >= 3);
                Assert.True(rig.Written.Count(l => l == "l") >= 3);

                // Once the grace period ends it pairs anyway, with the default name "Zone 2" and
                // upper limit 35.
                Eventually(() => rig.Protocol.PairedDevices.Count == 1, 10);
                Assert.Equal("M1 Zone 2", rig.Protocol.PairedDevices[0].Information.Name);
                Assert.Equal(35, rig.Zone(2).Properties.Single(p => p.Definition.Key == "Setpoint").Definition.MaxValue);
                // Polls every 3 s (the interval's floor) from the start: about 15 by now, not 45.
                Assert.InRange(rig.Written.Count(l => l == "ls"), 12, 18);
            }
        }
    }
}
