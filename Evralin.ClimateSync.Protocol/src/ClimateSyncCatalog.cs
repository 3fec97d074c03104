/*
 * Maps HvacMode and FanSpeed to the three forms the rest of the code uses: the words that appear
 * in zone rows, the numbers sent in MODE and FS commands, and the labels shown to users.
 * ClimateSyncController parses incoming zone rows with the device-token parsers and builds
 * outgoing commands from the two value tables. Off has no numeric value because it is sent as its
 * own OFF command. Every DisplayName result parses back to the same value through the matching
 * label parser.
 */
using System;
using System.Collections.Generic;

namespace Evralin.ClimateSync.Protocol
{
    /// <summary>
    /// CCC-CSS mode/fan catalogue. Device encoding (wire):
    /// Cool=0, Heat=1, Auto=2, Dry=3, AUX=4, Fan=5, HH=6, Off=OFF command.
    /// </summary>
    public static class ClimateSyncCatalog
    {
        public static string DisplayName(HvacMode mode)
        {
            switch (mode)
            {
                case HvacMode.Off: return "Off";
                case HvacMode.Cool: return "AC Cool";
                case HvacMode.Heat: return "AC Heat";
                case HvacMode.Auto: return "Auto";
                case HvacMode.Dry: return "AC Dry";
                case HvacMode.RadiantHeat: return "Radiant Heat";
                case HvacMode.Fan: return "Fan-(On/Off)";
                case HvacMode.CombinedHeat: return "Combined Heat";
                default: return mode.ToString();
            }
        }

        public static string DisplayName(FanSpeed fan)
        {
            switch (fan)
            {
                case FanSpeed.Auto: return "Auto";
                case FanSpeed.VeryLow: return "Very Low";
                case FanSpeed.Low: return "Low";
                case FanSpeed.Medium: return "Medium";
                case FanSpeed.High: return "High";
                case FanSpeed.Top: return "Top";
                default: return fan.ToString();
            }
        }

        /// <summary>
        /// Reads the mode word of a zone row, ignoring case and surrounding spaces. There is no
        /// token for Off, since power is a separate column. A failed parse still sets the out value
        /// to Off, so callers must check the return value.
        /// </summary>
        public static bool TryParseDeviceModeToken(string token, out HvacMode mode)
        {
            switch ((token ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "COOL": mode = HvacMode.Cool; return true;
                case "HEAT": mode = HvacMode.Heat; return true;
                case "AUTO": mode = HvacMode.Auto; return true;
                case "DRY": mode = HvacMode.Dry; return true;
                case "HAUX": mode = HvacMode.RadiantHeat; return true;
                case "FAN": mode = HvacMode.Fan; return true;
                case "HH": mode = HvacMode.CombinedHeat; return true;
                default: mode = HvacMode.Off; return false;
            }
        }

        /// <summary>
        /// Accepts "VERY LOW" only as one string with a single space, which is why ParseZoneRow
        /// tries the fan token joined to the next token. A failure yields Auto, which cannot be
        /// told apart from a real Auto without the return value.
        /// </summary>
        public static bool TryParseDeviceFanToken(string token, out FanSpeed fan)
        {
            switch ((token ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "LOW": fan = FanSpeed.Low; return true;
                case "MEDIUM": fan = FanSpeed.Medium; return true;
                case "HIGH": fan = FanSpeed.High; return true;
                case "AUTO": fan = FanSpeed.Auto; return true;
                case "TOP": fan = FanSpeed.Top; return true;
                case "VERY LOW": fan = FanSpeed.VeryLow; return true;
                default: fan = FanSpeed.Auto; return false;
            }
        }

        /// <summary>
        /// Accepts the uppercased output of DisplayName for every mode, the wire tokens, and
        /// several longer labels. Unlike TryParseDeviceModeToken, it accepts "OFF".
        /// </summary>
        public static bool TryParseModeLabel(string label, out HvacMode mode)
        {
            switch ((label ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "OFF": mode = HvacMode.Off; return true;
                case "COOL":
                case "AC COOL": mode = HvacMode.Cool; return true;
                case "HEAT":
                case "AC HEAT": mode = HvacMode.Heat; return true;
                case "AUTO": mode = HvacMode.Auto; return true;
                case "DRY":
                case "AC DRY": mode = HvacMode.Dry; return true;
                case "HAUX":
                case "RADIANT HEAT":
                case "AUX HEAT": mode = HvacMode.RadiantHeat; return true;
                case "FAN":
                case "FAN-(ON/OFF)": mode = HvacMode.Fan; return true;
                case "COMBINED HEAT":
                case "HH":
                case "AC HEAT AND RADIANT HEAT":
                case "AC HEAT AND AUX HEAT":
                case "HEAT AND AUX HEAT": mode = HvacMode.CombinedHeat; return true;
                default: mode = HvacMode.Off; return false;
            }
        }

        /// <summary>
        /// Fan labels and wire tokens share one set of spellings, so this defers to the device
        /// parser, and every fan DisplayName parses back to the same speed.
        /// </summary>
        public static bool TryParseFanLabel(string label, out FanSpeed fan)
            => TryParseDeviceFanToken(label, out fan);

        /// <summary>
        /// Counts Heat, RadiantHeat and CombinedHeat as heating; Auto is not included.
        /// </summary>
        public static bool IsHeatingMode(HvacMode mode)
            => mode == HvacMode.Heat || mode == HvacMode.RadiantHeat || mode == HvacMode.CombinedHeat;

        /// <summary>
        /// Supplies the number sent in MODE&lt;zone&gt;,&lt;n&gt;. Off is absent, so SetZoneMode
        /// sends the OFF command instead of looking it up.
        /// </summary>
        public static readonly IReadOnlyDictionary<HvacMode, int> ModeDeviceValues = new Dictionary<HvacMode, int>
        {
            { HvacMode.Cool, 0 }, { HvacMode.Heat, 1 }, { HvacMode.Auto, 2 },
            { HvacMode.Dry, 3 }, { HvacMode.RadiantHeat, 4 },
            { HvacMode.Fan, 5 }, { HvacMode.CombinedHeat, 6 },
        };

        /// <summary>
        /// Supplies the number sent in FS&lt;zone&gt;,&lt;n&gt;. This numbering differs from the
        /// order of AllFanSpeeds, so neither can be derived from the other.
        /// </summary>
        public static readonly IReadOnlyDictionary<FanSpeed, int> FanDeviceValues = new Dictionary<FanSpeed, int>
        {
            { FanSpeed.Low, 0 }, { FanSpeed.Medium, 1 }, { FanSpeed.High, 2 },
            { FanSpeed.Auto, 3 }, { FanSpeed.Top, 4 }, { FanSpeed.VeryLow, 5 },
        };

        /// <summary>
        /// The order of this list is unrelated to the wire values in ModeDeviceValues.
        /// </summary>
        public static readonly HvacMode[] AllModes =
        {
            HvacMode.Off, HvacMode.Cool, HvacMode.Heat, HvacMode.Auto,
            HvacMode.Dry, HvacMode.RadiantHeat, HvacMode.Fan, HvacMode.CombinedHeat,
        };

        public static readonly FanSpeed[] AllFanSpeeds =
        {
            FanSpeed.Auto, FanSpeed.VeryLow, FanSpeed.Low, FanSpeed.Medium, FanSpeed.High, FanSpeed.Top,
        };
    }
}
