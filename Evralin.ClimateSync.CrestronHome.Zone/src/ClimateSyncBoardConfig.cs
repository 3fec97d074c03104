/*
 * Holds one board's Partition Label and per-mode display names, shared by every zone config on
 * that board, all behind one lock. The effective label is worked out on each read from three
 * sources: the installer label, a label detected from the bus, and the fixed default. Detection
 * arrives through ApplyDetectedSlaveId or ApplyDetectedSwa, and both report whether the effective
 * label changed. Once ApplyDetectedSwa has run, slave ids are ignored. LabelKey reduces the
 * effective label to a lowercase key of letters and digits.
 */
using System;
using System.Collections.Generic;
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// Per-board configuration — the Partition Label that identifies the board across the site.
    /// Shared by every climate zone on the board, so it lives apart from <see cref="ClimateSyncZoneConfig"/>.
    /// </summary>
    public sealed class ClimateSyncBoardConfig
    {
        /// <summary>
        /// Used when there is neither an installer label nor a detected label; LabelKey also falls
        /// back to its lowercase form.
        /// </summary>
        public const string DefaultLabel = "M1";

        /// <summary>Coordination key fallback when <see cref="Label"/> slug is empty.</summary>
        public const string LegacyLabelKey = "m1";

        /// <summary>
        /// One lock covers both label fields, the swa flag and the mode-name dictionary, so Label
        /// and the Apply methods always read the two labels as a consistent pair.
        /// </summary>
        private readonly object _lock = new object();

        // The label the installer set, and one sniffed off the bus. They stay apart so that
        // detection never overwrites the installer's label.
        private string _installerLabel;
        /// <summary>
        /// Null until ApplyDetectedSlaveId, ApplyDetectedSwa or PinLabel sets it; the two Apply
        /// methods only ever store "M" followed by a number from 1 to 16.
        /// </summary>
        private string _detectedLabel;

        // Once a swa has been seen, a slave id changes nothing.
        private bool _swaKnown;

        /// <summary>
        /// The effective Partition Label. An installer-set label wins; otherwise the label detected
        /// from the bus; otherwise the fixed <see cref="DefaultLabel"/>.
        /// </summary>
        public string Label
        {
            // Both labels are read under the lock. For example, with no installer label and a
            // detected "M3" the result is "M3"; with both null it is "M1".
            get { lock (_lock) return string.IsNullOrEmpty(_installerLabel)
                ? (string.IsNullOrEmpty(_detectedLabel) ? DefaultLabel : _detectedLabel) : _installerLabel; }
            set { SetInstallerLabel(value); }
        }

        /// <summary>Installer-configured Partition Label (empty = use the detected label).</summary>
        public void SetInstallerLabel(string value)
        {
            // Null becomes empty and whitespace is trimmed; an all-blank value is stored as null
            // so that Label falls back to the detected label.
            string v = (value ?? string.Empty).Trim();
            lock (_lock) _installerLabel = v.Length == 0 ? null : v;
        }

        /// <summary>
        /// Adopts the Partition Label sniffed off the bus from the slave id: slave id N becomes "MN".
        /// Ignored once a swa has been seen. Returns true when the effective <see cref="Label"/>
        /// changed, so the caller can retire the Zone(s) the old label minted.
        /// </summary>
        /// <param name="slaveId">Slave id as text, 1-16. Anything else is ignored.</param>
        public bool ApplyDetectedSlaveId(string slaveId)
        {
            int id;
            // Invariant culture keeps parsing the same whatever the processor's locale;
            // non-numeric text returns false without touching any state.
            if (!int.TryParse((slaveId ?? string.Empty).Trim(),
                              System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out id)) return false;
            if (id < 1 || id > 16) return false;

            // For example, slave id "7" gives "M7".
            string detected = "M" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

            lock (_lock)
            {
                if (_swaKnown) return false;                 // the swa settles it — see above
                if (_detectedLabel == detected) return false; // unchanged — nothing to retire
                // The effective label before the update, computed the same way as Label's getter:
                // a null detected label means the default.
                string before = string.IsNullOrEmpty(_installerLabel) ? (_detectedLabel ?? DefaultLabel) : _installerLabel;
                _detectedLabel = detected;
                // Reports a change only when no installer label hides the detection. With no
                // installer label, a null detected label and a new "M4", the comparison is "M1"
                // against "M4", so true. With an installer label set, both sides equal it, so
                // false.
                return before != ((!string.IsNullOrEmpty(_installerLabel)) ? _installerLabel : detected);
            }
        }

        /// <summary>
        /// Adopts the Partition Label from the swa. Once called, slave ids no longer change the label.
        /// </summary>
        /// <param name="swa">Board rotary address, 0-15; anything outside that range is ignored.
        /// Addresses are 0-based here; Partition Labels stay 1-based (address 0 → "M1").</param>
        /// <returns>True when the effective <see cref="Label"/> changed, so the caller can retire the
        /// Zone(s) the old label minted — same contract as <see cref="ApplyDetectedSlaveId"/>.</returns>
        public bool ApplyDetectedSwa(int swa)
        {
            if (swa < 0 || swa > 15) return false;
            // Turns the zero-based address into a one-based label: swa 0 gives "M1" and swa 15 gives
            // "M16".
            string detected = "M" + (swa + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            lock (_lock)
            {
                // Even when the label does not change we still settle the slave-id question: a board
                // that reports a swa has answered it, whatever the answer was.
                _swaKnown = true;
                // From here on, the change test is the same as in ApplyDetectedSlaveId.
                if (_detectedLabel == detected) return false;
                string before = string.IsNullOrEmpty(_installerLabel) ? (_detectedLabel ?? DefaultLabel) : _installerLabel;
                _detectedLabel = detected;
                return before != ((!string.IsNullOrEmpty(_installerLabel)) ? _installerLabel : detected);
            }
        }

        /// <summary>
        /// Pins a given Partition Label as the detected label, but only while none has been detected.
        /// Does not override an installer label.
        /// </summary>
        public void PinLabel(string label)
        {
            string v = (label ?? string.Empty).Trim();
            if (v.Length == 0) return;
            // PinLabel never replaces an existing detected label. A pinned label can still be
            // replaced later by ApplyDetectedSwa, or by ApplyDetectedSlaveId if no swa has been
            // seen yet.
            lock (_lock) if (string.IsNullOrEmpty(_detectedLabel)) _detectedLabel = v;
        }

        /// <summary>True once an effective Partition Label exists (installer or detected).</summary>
        public bool LabelSettled
        {
            // False exactly while Label is still returning the DefaultLabel fallback.
            get { lock (_lock) return !string.IsNullOrEmpty(_installerLabel)
                || !string.IsNullOrEmpty(_detectedLabel); }
        }

        /// <summary>
        /// Installer-provisioned display name for a concrete mode, keyed by mode. Per board, like the label.
        /// </summary>
        private readonly Dictionary<HvacMode, string> _modeNames = new Dictionary<HvacMode, string>();

        /// <summary>
        /// The installer-set name override for a concrete mode, or null when none is set.
        /// </summary>
        public string GetModeName(HvacMode mode)
        {
            lock (_lock)
            {
                string n;
                // Returns the name as SetModeName stored it, already trimmed and never empty.
                return _modeNames.TryGetValue(mode, out n) ? n : null;
            }
        }

        /// <summary>Sets/clears (empty) the display name for a mode.</summary>
        public void SetModeName(HvacMode mode, string name)
        {
            string v = (name ?? string.Empty).Trim();
            lock (_lock)
            {
                // An empty or whitespace name removes the entry, so GetModeName returns null
                // again.
                if (v.Length == 0) _modeNames.Remove(mode);
                else _modeNames[mode] = v;
            }
        }

        /// <summary>
        /// Key derived from <see cref="Label"/>: its letters and digits, lowercased, dropping every
        /// other character (e.g. `M1 North` -> `m1north`; `M1` -> `m1`). Never empty: falls back to
        /// the lowercased <see cref="DefaultLabel"/>.
        /// </summary>
        public string LabelKey
        {
            get
            {
                // Reads Label once, under its lock; the loop then works on that snapshot.
                string raw = Label;
                var sb = new System.Text.StringBuilder(raw.Length);
                foreach (char c in raw)
                {
                    if (char.IsLetterOrDigit(c))
                        sb.Append(char.ToLowerInvariant(c));
                }
                // The fallback applies when the label contains no letters or digits, for example
                // an installer label of "--".
                return sb.Length > 0 ? sb.ToString() : DefaultLabel.ToLowerInvariant();
            }
        }
    }
}
