/*
 * Holds one zone's choice of offered modes and fan speeds, plus its own mode renames. Display
 * names are resolved through a chain: the zone rename, then the board name, then the catalog name.
 * Everything defaults to enabled, because the sets record only what was turned off. TryResolveMode
 * runs the chain in reverse, so a label shown on a surface maps back to its mode. Zone state has
 * its own lock, separate from the board's lock.
 */
using System;
using System.Collections.Generic;
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// The zone's configuration: which modes and fan speeds are offered at this installation,
    /// and the names modes are shown under. Board-wide settings live in the shared
    /// <see cref="ClimateSyncBoardConfig"/>.
    /// </summary>
    public sealed class ClimateSyncZoneConfig
    {
        /// <summary>
        /// Shared with the other zones on the same board; a null board is replaced with a private
        /// default so the zone still works.
        /// </summary>
        private readonly ClimateSyncBoardConfig _board;
        private readonly object _lock = new object();
        /// <summary>
        /// Holds only disabled values, so a mode or fan that was never set counts as enabled.
        /// </summary>
        private readonly HashSet<HvacMode> _disabledModes = new HashSet<HvacMode>();
        private readonly HashSet<FanSpeed> _disabledFans = new HashSet<FanSpeed>();
        private readonly Dictionary<HvacMode, string> _modeNameOverrides = new Dictionary<HvacMode, string>();

        public ClimateSyncZoneConfig(ClimateSyncBoardConfig board)
        {
            _board = board ?? new ClimateSyncBoardConfig();
        }

        /// <summary>The board this Zone belongs to.</summary>
        public ClimateSyncBoardConfig Board { get { return _board; } }

        /// <summary>
        /// True when the mode may be commanded and selected at this installation. Off has no enable
        /// flag and is never "disabled".
        /// </summary>
        public bool IsModeEnabled(HvacMode mode)
        {
            // Off bypasses the set, so it is always offered and a command can always turn the zone
            // off.
            if (mode == HvacMode.Off) return true;
            lock (_lock) return !_disabledModes.Contains(mode);
        }

        public void SetModeEnabled(HvacMode mode, bool enabled)
        {
            // Requests to disable Off are ignored.
            if (mode == HvacMode.Off) return;
            lock (_lock)
            {
                if (enabled) _disabledModes.Remove(mode);
                else _disabledModes.Add(mode);
            }
        }

        /// <summary>True when the fan speed is offered at this installation.</summary>
        public bool IsFanEnabled(FanSpeed fan)
        {
            // Any fan not in the disabled set counts as offered, including speeds outside the
            // catalog list.
            lock (_lock) return !_disabledFans.Contains(fan);
        }

        public void SetFanEnabled(FanSpeed fan, bool enabled)
        {
            lock (_lock)
            {
                if (enabled) _disabledFans.Remove(fan);
                else _disabledFans.Add(fan);
            }
        }

        /// <summary>Off plus every enabled mode — the only modes a command may legitimately carry.</summary>
        public List<HvacMode> EnabledModes()
        {
            // Off comes first, then the enabled modes in ConfigurableModes order. With Dry
            // disabled, the list is Off, Cool, Heat, Auto, Radiant, Fan, Combined.
            var modes = new List<HvacMode> { HvacMode.Off };
            foreach (HvacMode m in ConfigurableModes)
                if (IsModeEnabled(m)) modes.Add(m);
            return modes;
        }

        /// <summary>The enabled fan speeds, in catalog order — the only speeds a command may carry.</summary>
        public List<FanSpeed> EnabledFans()
        {
            var fans = new List<FanSpeed>();
            // Order follows ClimateSyncCatalog.AllFanSpeeds; with every speed disabled, the list
            // is empty.
            foreach (FanSpeed f in ClimateSyncCatalog.AllFanSpeeds)
                if (IsFanEnabled(f)) fans.Add(f);
            return fans;
        }

        /// <summary>
        /// Installer-configurable custom name for a mode state; empty clears it.
        /// </summary>
        public void SetModeNameOverride(HvacMode mode, string name)
        {
            string v = (name ?? string.Empty).Trim();
            lock (_lock)
            {
                // A blank name removes the override, so DisplayName falls back to the board name.
                if (v.Length == 0) _modeNameOverrides.Remove(mode);
                else _modeNameOverrides[mode] = v;
            }
        }

        /// <summary>The installer rename for a mode state, or null when none is set — no board fallback.</summary>
        public string GetModeNameOverride(HvacMode mode)
        {
            lock (_lock)
            {
                string n;
                return _modeNameOverrides.TryGetValue(mode, out n) ? n : null;
            }
        }

        /// <summary>
        /// The name a state is advertised under, in precedence order: the installer rename, then the
        /// per-board name (<see cref="ClimateSyncBoardConfig.GetModeName"/>), then the protocol name.
        /// Off is fixed.
        /// </summary>
        public string DisplayName(HvacMode mode)
        {
            // Off skips both override levels and always uses the catalog name.
            if (mode == HvacMode.Off) return ClimateSyncCatalog.DisplayName(HvacMode.Off);
            string overrideName = GetModeNameOverride(mode);
            if (!string.IsNullOrEmpty(overrideName)) return overrideName;
            // The board lookup takes the board's lock, not this zone's lock.
            string boardName = _board.GetModeName(mode);
            if (!string.IsNullOrEmpty(boardName)) return boardName;
            return ClimateSyncCatalog.DisplayName(mode);
        }

        /// <summary>
        /// Resolves a display name back to its mode — an installer rename, a board name, or a
        /// standard mode label. Display-name matching is case-insensitive.
        /// </summary>
        public bool TryResolveMode(string label, out HvacMode mode)
        {
            string text = (label ?? string.Empty).Trim();
            if (text.Length > 0)
            {
                // The first match in AllModes order wins, so if two modes share a display name,
                // the earlier one is returned.
                foreach (HvacMode m in ClimateSyncCatalog.AllModes)
                    if (string.Equals(DisplayName(m), text, StringComparison.OrdinalIgnoreCase))
                    {
                        mode = m;
                        return true;
                    }
            }

            // The standard's own names still resolve, so a command keeps working after an
            // installer renames a mode here.
            return ClimateSyncCatalog.TryParseModeLabel(text, out mode);
        }

        /// <summary>
        /// The configurable modes, which an installation may disable — everything but Off.
        /// </summary>
        public static readonly HvacMode[] ConfigurableModes =
        {
            HvacMode.Cool,
            HvacMode.Heat,
            HvacMode.Auto,
            HvacMode.Dry,
            HvacMode.RadiantHeat,
            HvacMode.Fan,
            HvacMode.CombinedHeat,
        };
    }
}
