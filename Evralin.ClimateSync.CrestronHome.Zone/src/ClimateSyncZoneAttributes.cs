/*
 * Builds the string ids a control surface uses for a Zone. Fixed ids are constants; per-mode and
 * per-fan ids are a prefix plus a lowercase key. The keys come from two lookup tables, and a value
 * missing from its table falls back to its enum name in lowercase. So ModeEnabledId, ModeNameId,
 * FanEnabledId and BoardModeNameId always use the same key for a given value.
 */
using System;
using System.Collections.Generic;
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// The one place a Zone's surface ids are named. Every fixed id lives here as a constant and the
    /// per-mode and per-fan ids are composed from lowercase ASCII keys, not restated as literals
    /// anywhere else.
    ///
    /// (`HvacMode.Off` has no key of its own here.)
    /// </summary>
    public static class ClimateSyncZoneAttributes
    {
        public const string BoardLabelId = "climatesync-board-label";

        public const string HotWaterId = "zone-hotwater";

        public const string OnOffId = "zone-onoff";
        public const string OnOffNameId = "zone-onoff-name";

        /// <summary>The lowercase ASCII key the surface uses for a concrete operating mode.</summary>
        public static string ModeKey(HvacMode mode)
        {
            string key;
            // Off is not in Keys, so it takes the lowercased-name fallback; Cool gives "cool" from
            // the table.
            return Keys.TryGetValue(mode, out key) ? key : mode.ToString().ToLowerInvariant();
        }

        /// <summary>The lowercase ASCII key for a fan speed.</summary>
        public static string FanKey(FanSpeed fan)
        {
            string key;
            return FanKeys.TryGetValue(fan, out key) ? key : fan.ToString().ToLowerInvariant();
        }

        /// <summary>Visibility switch a surface binds to <see cref="ClimateSyncZoneConfig.IsModeEnabled"/>.</summary>
        public static string ModeEnabledId(HvacMode mode)
        {
            // For example, Radiant gives "zone-mode-radiant".
            return "zone-mode-" + ModeKey(mode);
        }

        /// <summary>Composed name for the mode's Serial name field.</summary>
        public static string ModeNameId(HvacMode mode)
        {
            // Uses the same key as ModeEnabledId, so a mode's switch id and name id differ only by
            // prefix.
            return "zone-modename-" + ModeKey(mode);
        }

        /// <summary>Visibility switch a surface binds to <see cref="ClimateSyncZoneConfig.IsFanEnabled"/>.</summary>
        public static string FanEnabledId(FanSpeed fan)
        {
            // For example, FanSpeed.VeryLow gives "zone-fan-verylow".
            return "zone-fan-" + FanKey(fan);
        }

        /// <summary>Board mode-name command id. Keys match <see cref="ModeKey"/>.</summary>
        public static string BoardModeNameId(HvacMode mode)
        {
            return "board-modename-" + ModeKey(mode);
        }

        /// <summary>
        /// A fixed table, so the listed modes' ids do not depend on how the enum members are
        /// spelled.
        /// </summary>
        private static readonly Dictionary<HvacMode, string> Keys = new Dictionary<HvacMode, string>
        {
            { HvacMode.Cool, "cool" },
            { HvacMode.Heat, "heat" },
            { HvacMode.Auto, "auto" },
            { HvacMode.Dry, "dry" },
            { HvacMode.RadiantHeat, "radiant" },
            { HvacMode.Fan, "fan" },
            { HvacMode.CombinedHeat, "combined" },
        };

        /// <summary>
        /// Fan Auto and mode Auto share the key "auto"; their ids stay distinct only through their
        /// prefixes.
        /// </summary>
        private static readonly Dictionary<FanSpeed, string> FanKeys = new Dictionary<FanSpeed, string>
        {
            { FanSpeed.Auto, "auto" },
            { FanSpeed.VeryLow, "verylow" },
            { FanSpeed.Low, "low" },
            { FanSpeed.Medium, "medium" },
            { FanSpeed.High, "high" },
            { FanSpeed.Top, "top" },
        };
    }
}
