/*
 * Drives one zone of a heating and cooling board as a Crestron Home extension device, publishing
 * its state as UI properties and turning user edits into writes on a shared gateway link. The
 * gateway pushes each poll into UpdateFromStatus, which refreshes every property and then lets
 * ReconcilePendingWrites confirm, resend or give up on any setpoint, mode or fan write still
 * pending. User attribute changes arrive through the protocol callbacks and rework the mode and
 * fan lists and the choice of dial, temperature list or On/Off switch in ApplySetpointRange. A
 * stored list of up to eight schedule entries is edited through pre-created properties and run by
 * RunSchedule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp.CrestronIO;
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// One ClimateSync zone, as Crestron Home Operations sees it.  The user adds one
    /// Extension Device per zone, pairs it to the board, and it appears with the sidebar
    /// card described by ClimateSyncZoneUi.xml.
    ///
    /// This device does not talk to the board itself.  The paired gateway polls the whole
    /// board and hands each zone its own status; writes go back out through the gateway link.
    /// </summary>
    public class ClimateSyncZoneDevice : AExtensionDevice
    {
        /// <summary>
        /// Read from the UI folder by GetUiDefinition; if no file of this name is there, the device
        /// gets no UI definition and the failure is logged.
        /// </summary>
        private const string UiDefinitionFileName = "ClimateSyncZoneUi.xml";

        /// <summary>
        /// Keys of the properties this device publishes; SetDriverPropertyValue matches incoming
        /// writes against the same strings, so renaming one changes which writes reach its handler.
        /// </summary>
        private const string TileStatusKey     = "TileStatus";
        private const string ZoneTitleKey      = "ZoneTitle";
        private const string SetpointKey       = "Setpoint";
        private const string CurrentTemperatureKey = "CurrentTemperature";
        private const string CurrentTempLabelKey   = "CurrentTempLabel";
        private const string TemperatureUnitsKey   = "TemperatureUnits";
        private const string ModeIconKey           = "ModeIcon";
        private const string HvacModeKey       = "HvacMode";
        private const string FanSpeedKey       = "FanSpeed";
        private const string StatusTextKey     = "StatusText";
        private const string FloorTempTextKey  = "FloorTempText";
        private const string AlertTextKey      = "AlertText";
        private const string AlertVisibleKey   = "AlertVisible";
        private const string ShowThermostatKey = "ShowThermostat";
        private const string ShowSetpointListKey = "ShowSetpointList";
        private const string SetpointTextKey   = "SetpointText";
        private const string CurrentTempTextKey = "CurrentTempText";
        private const string ShowOnOffKey       = "ShowOnOff";
        private const string ShowModeAndFanKey  = "ShowModeAndFan";
        private const string OnOffLabelKey      = "OnOffLabel";
        private const string OnOffStateKey      = "OnOffState";
        private const string ShowStatusRowsKey  = "ShowStatusRows";
        private const string ShowStatusHeaderKey = "ShowStatusHeader";

        /// <summary>
        /// Command name that makes DoCommand ask the gateway for a fresh poll rather than reading
        /// anything locally.
        /// </summary>
        private const string RefreshCommand = "Refresh";

        /// <summary>
        /// Shared link for every write, refresh and schedule load or save; Apply and the schedule
        /// load and save skip their work when it is null.
        /// </summary>
        private readonly IClimateSyncGatewayLink _gateway;
        /// <summary>
        /// Built from the board config; holds the enabled modes and fans, the mode name overrides
        /// and the display names used for every mode label in this class.
        /// </summary>
        private readonly ClimateSyncZoneConfig _config;
        /// <summary>
        /// Definitions are kept alongside their values because their ranges or available-value
        /// lists are replaced later, in ApplySetpointRange and RefreshCatalogues.
        /// </summary>
        private readonly PropertyDefinition _setpointDefinition;
        private readonly PropertyDefinition _hvacModeDefinition;
        private readonly PropertyDefinition _fanSpeedDefinition;
        private readonly PropertyDefinition _setpointTextDefinition;
        private readonly PropertyDefinition _onOffDefinition;
        private readonly PropertyValue<string> _tileStatus;
        private readonly PropertyValue<string> _zoneTitle;
        private readonly PropertyValue<int> _setpoint;
        private readonly PropertyValue<double> _currentTemperature;
        private readonly PropertyValue<string> _currentTempLabel;
        private readonly PropertyValue<string> _temperatureUnits;
        private readonly PropertyValue<string> _modeIcon;
        private readonly PropertyValue<string> _hvacMode;
        private readonly PropertyValue<string> _fanSpeed;
        private readonly PropertyValue<string> _statusText;
        private readonly PropertyValue<string> _floorTempText;
        private readonly PropertyValue<string> _alertText;
        private readonly PropertyValue<bool> _alertVisible;
        private readonly PropertyValue<bool> _showThermostat;
        private readonly PropertyValue<bool> _showSetpointList;
        private readonly PropertyValue<string> _setpointText;
        private readonly PropertyValue<string> _currentTempText;
        private readonly PropertyValue<bool> _showOnOff;
        private readonly PropertyValue<bool> _showModeAndFan;
        private readonly PropertyValue<string> _onOffLabel;
        private readonly PropertyValue<string> _onOffState;
        private readonly PropertyValue<bool> _showStatusRows;
        private readonly PropertyValue<bool> _showStatusHeader;

        /// <summary>
        /// _zoneName starts as the constructor argument or "Zone n" and then follows any non-empty
        /// name the board reports. _currentMode is the mode the UI treats as chosen: set at once by
        /// user writes and by each poll, and used when RefreshCatalogues relabels the mode
        /// property.
        /// </summary>
        private string _zoneName;
        private HvacMode _currentMode;

        /// <summary>How many times a setpoint the board has not confirmed is put again.</summary>
        private const int WriteRetries = 4;

        /// <summary>
        /// The setpoint the board last reported, the one last shown, and the one the user asked
        /// for that the board has not confirmed yet.  The dial jumps to the pending target the
        /// moment it is set; the board's own poll confirms or overrules it a moment later.
        /// </summary>
        private int? _deviceSetpointC;
        /// <summary>
        /// Lets RequestSetpoint recognise the UI echoing back the value just published, so that
        /// value is not written to the board again.
        /// </summary>
        private int? _lastPublishedSetpointC;
        private int? _pendingSetpointC;
        /// <summary>
        /// Counts down in ReconcilePendingWrites with a post-decrement: starting from 4, mismatched
        /// polls resend four times and the fifth mismatched poll gives up, reverts the display and
        /// logs.
        /// </summary>
        private int  _setpointRetriesLeft;
        /// <summary>
        /// Mode and fan follow the setpoint's pattern: the board's last report, the user's
        /// unconfirmed choice and a retry count of their own, so one write settling never clears
        /// another.
        /// </summary>
        private HvacMode? _deviceMode;
        private HvacMode? _pendingMode;
        private int      _modeRetriesLeft;
        private FanSpeed? _deviceFan;
        private FanSpeed? _pendingFan;
        private int      _fanRetriesLeft;

        /// <summary>
        /// A setpoint the board reported outside the installer's range; the dial's range is
        /// widened to include it rather than showing it out of range.
        /// </summary>
        private double? _observedSetpointC;

        /// <summary>The installer's "temperature list instead of dial" tick box.</summary>
        private bool _hotWaterSetting;

        /// <summary>The installer's "On/Off zone" tick box.</summary>
        private bool _onOffSetting;
        /// <summary>
        /// _useOnOff is the On/Off choice ApplySetpointRange has actually applied, copied from the
        /// tick box there. _lastPublishedOnOff is the last state written to the On/Off property,
        /// used to tell the board's own report coming back from a user press.
        /// </summary>
        private bool _useOnOff;
        private string _lastPublishedOnOff;

        /// <summary>
        /// Set once the constructor has created every property; until then ApplySetpointRange
        /// neither logs a change of control nor refreshes the schedule lists.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Start at 5 to 35 °C; the constructor replaces them with its arguments and
        /// UpdateSetpointRange with the range the board reports, so they may hold the board's range
        /// rather than the installer's.
        /// </summary>
        private double _installerMinC = 5;
        private double _installerMaxC = 35;

        /// <summary>The On/Off control's own label, applied when the range is reworked.</summary>
        private string _onOffName = string.Empty;

        /// <summary>Whether this zone takes a fixed temperature list rather than the dial.</summary>
        private bool _useSetpointList;

        /// <summary>
        /// Uses a 5 to 35 °C setpoint range until the board reports its own.
        /// </summary>
        public ClimateSyncZoneDevice(int zoneNumber, string zoneName,
                                     ClimateSyncBoardConfig board, IClimateSyncGatewayLink gateway)
            : this(zoneNumber, zoneName, board, gateway, 5, 35)
        {
        }

        /// <summary>
        /// Everything is built in a fixed order: the config before any list read from it, every
        /// property before ApplySetpointRange writes to them, and the schedule properties before
        /// LoadSchedule fills them. _uiReady is raised only afterwards, so the first range pass
        /// neither logs nor refreshes the schedule lists.
        /// </summary>
        public ClimateSyncZoneDevice(int zoneNumber, string zoneName,
                                     ClimateSyncBoardConfig board, IClimateSyncGatewayLink gateway,
                                     double setpointMinC, double setpointMaxC)
        {
            _installerMinC = setpointMinC;
            _installerMaxC = setpointMaxC;
            ZoneNumber = zoneNumber;
            // A null or empty name becomes "Zone " plus the number; zone 3, for example, becomes
            // "Zone 3".
            _zoneName = string.IsNullOrEmpty(zoneName) ? "Zone " + zoneNumber : zoneName;
            _gateway = gateway;
            // Created before any property because BuildModeValues and BuildFanValues below read
            // the enabled lists from it.
            _config = new ClimateSyncZoneConfig(board);

            _tileStatus    = CreateProperty<string>(new PropertyDefinition(TileStatusKey, null, DevicePropertyType.String));
            _zoneTitle     = CreateProperty<string>(new PropertyDefinition(ZoneTitleKey, null, DevicePropertyType.String));

            // Integer setpoint with step 1 over the constructor's range; ApplySetpointRange later
            // moves its bounds.
            _setpointDefinition = new PropertyDefinition(SetpointKey, null, DevicePropertyType.Int32,
                                                         setpointMinC, setpointMaxC, 1);
            _setpoint              = CreateProperty<int>(_setpointDefinition);
            // Room temperature from -40 to 60 in 0.1 steps; it only changes when the board sends a
            // reading.
            _currentTemperature    = CreateProperty<double>(new PropertyDefinition(CurrentTemperatureKey, null, DevicePropertyType.Double, -40, 60, 0.1));

            _currentTempLabel      = CreateProperty<string>(new PropertyDefinition(CurrentTempLabelKey, null, DevicePropertyType.String));
            _temperatureUnits      = CreateProperty<string>(new PropertyDefinition(TemperatureUnitsKey, null, DevicePropertyType.String));
            _modeIcon              = CreateProperty<string>(new PropertyDefinition(ModeIconKey, null, DevicePropertyType.String));

            // The mode list offers only enabled modes by their display names; user writes are
            // resolved back through the same config, so the names offered and the names accepted
            // come from one place.
            _hvacModeDefinition = new PropertyDefinition(HvacModeKey, null, DevicePropertyType.String, BuildModeValues());
            _hvacMode           = CreateProperty<string>(_hvacModeDefinition);

            _fanSpeedDefinition = new PropertyDefinition(FanSpeedKey, null, DevicePropertyType.String, BuildFanValues());
            _fanSpeed           = CreateProperty<string>(_fanSpeedDefinition);

            _statusText    = CreateProperty<string>(new PropertyDefinition(StatusTextKey, null, DevicePropertyType.String));
            _floorTempText = CreateProperty<string>(new PropertyDefinition(FloorTempTextKey, null, DevicePropertyType.String));
            _alertText     = CreateProperty<string>(new PropertyDefinition(AlertTextKey, null, DevicePropertyType.String));
            _alertVisible  = CreateProperty<bool>(new PropertyDefinition(AlertVisibleKey, null, DevicePropertyType.Boolean));
            _showThermostat = CreateProperty<bool>(new PropertyDefinition(ShowThermostatKey, null, DevicePropertyType.Boolean));
            _showSetpointList = CreateProperty<bool>(new PropertyDefinition(ShowSetpointListKey, null, DevicePropertyType.Boolean));
            // One "n°C" label per whole degree of the range; 5 to 35 gives 31 entries.
            _setpointTextDefinition = new PropertyDefinition(SetpointTextKey, null, DevicePropertyType.String,
                                                             SetpointListValues(setpointMinC, setpointMaxC));
            _setpointText = CreateProperty<string>(_setpointTextDefinition);
            _currentTempText = CreateProperty<string>(new PropertyDefinition(CurrentTempTextKey, null, DevicePropertyType.String));
            _showOnOff = CreateProperty<bool>(new PropertyDefinition(ShowOnOffKey, null, DevicePropertyType.Boolean));
            _showModeAndFan = CreateProperty<bool>(new PropertyDefinition(ShowModeAndFanKey, null, DevicePropertyType.Boolean));
            _onOffLabel = CreateProperty<string>(new PropertyDefinition(OnOffLabelKey, null, DevicePropertyType.String));
            // Only two values; SetDriverPropertyValue maps a write of On to Fan mode and anything
            // else to Off.
            _onOffDefinition = new PropertyDefinition(OnOffStateKey, null, DevicePropertyType.String,
                                                      Values(new[] { OnLabel, OffLabel }));
            _onOffState = CreateProperty<string>(_onOffDefinition);
            _showStatusRows = CreateProperty<bool>(new PropertyDefinition(ShowStatusRowsKey, null, DevicePropertyType.Boolean));
            _showStatusHeader = CreateProperty<bool>(new PropertyDefinition(ShowStatusHeaderKey, null, DevicePropertyType.Boolean));
            // Settings and schedule properties must exist before ApplySetpointRange, which sets
            // the visibility flags and feeds the setpoint definition into the schedule lists.
            CreateInstallerSettings();
            CreateScheduleProperties();
            ApplySetpointRange();
            // From here on ApplySetpointRange logs any change of control and refreshes the
            // schedule lists.
            _uiReady = true;

            // The protocol's two callbacks are how changed user attributes reach this device: text
            // values go to ApplyTextAttribute and tick boxes to ApplyTickBoxAttribute.
            ConnectionTransport = new ClimateSyncDummyTransport();
            DeviceProtocol = new ClimateSyncZoneProtocol(ConnectionTransport, (byte)zoneNumber)
            {
                TextAttributeChanged = ApplyTextAttribute,
                BooleanAttributeChanged = ApplyTickBoxAttribute
            };

            // Values shown until the gateway's first status for this zone arrives through
            // UpdateFromStatus.
            _temperatureUnits.Value   = "Celsius";
            _modeIcon.Value           = "#icClimateRegular";
            _tileStatus.Value         = "Waiting for gateway";
            _zoneTitle.Value          = _zoneName;
            _currentTempLabel.Value   = "";
            _hvacMode.Value           = _config.DisplayName(HvacMode.Off);
            _fanSpeed.Value           = ClimateSyncCatalog.DisplayName(FanSpeed.Auto);
            _statusText.Value         = "";
            _floorTempText.Value      = "No sensor";
            _alertText.Value          = "";
            _alertVisible.Value       = false;

            // Stored entries are loaded last, once the gateway field and every schedule property
            // are set, and the final Commit publishes the whole initial state in one go.
            LoadSchedule();
            Commit();
        }

        // ------------------------------------------------------------------
        // Identity for the gateway
        // ------------------------------------------------------------------

        public int ZoneNumber { get; private set; }

        /// <summary>
        /// The paired device registry's own key for this zone, derived from the board's
        /// LabelKey and the zone number.
        /// </summary>
        public string PairedId
        {
            get
            {
                // For board key m1 the id has no key part and ends in "-zone-2" for zone 2; any
                // other key, such as m2, is placed before "-zone-". Ids stay distinct only as long
                // as each board's key does.
                string number = ZoneNumber.ToString(CultureInfo.InvariantCulture);
                return _config.Board.LabelKey == ClimateSyncBoardConfig.LegacyLabelKey
                    ? "climatesync-zone-" + number
                    : "climatesync-" + _config.Board.LabelKey + "-zone-" + number;
            }
        }

        public string ZoneName
        {
            get { return _zoneName; }
        }

        /// <summary>Shown under the gateway, so "Main Floor / Bathroom" and "Upstairs / Bathroom" stay apart.</summary>
        public string PairedDisplayName
        {
            // Board label, a space, then the zone name, which may by now be the name the board
            // reported.
            get { return _config.Board.Label + " " + _zoneName; }
        }

        /// <summary>The record this zone appears under in RADManager's paired device list.</summary>
        public GatewayPairedDeviceInformation PairedDeviceInformation
        {
            get
            {
                // Built afresh on every read, so it carries the current zone name.
                return new GatewayPairedDeviceInformation(
                    PairedId,
                    PairedDisplayName,
                    "ClimateSync " + _config.Board.Label + " zone " + ZoneNumber,
                    "Evralin",
                    "ClimateSync",
                    "Thermostat",
                    string.Empty);
            }
        }

        // ------------------------------------------------------------------
        // User attributes: how this panel renders a zone.
        // ------------------------------------------------------------------

        private void CreateInstallerSettings()
        {
            // Declares the per-zone settings; their values arrive later through the protocol
            // callbacks, not here.
            AddUserAttribute(
                UserAttributeType.OrgSpecific,
                ClimateSyncZoneAttributes.OnOffId,
                "On/Off zone (fan or pump)",
                "Tick for a zone that is simply switched on and off - an extractor fan, a pump, a towel rail. The zone is then shown as a single On/Off control with no temperature, no mode and no fan speed, and always runs in Fan mode.",
                true,
                UserAttributeRequiredForConnectionType.ConnectionTypeAll,
                UserAttributeDataType.Boolean,
                "false");

            AddUserAttribute(
                UserAttributeType.OrgSpecific,
                ClimateSyncZoneAttributes.OnOffNameId,
                "Name for the On/Off control",
                "What to call the On/Off control on an On/Off zone - for example Bathroom Fan, Extractor or Towel Rail. Leave blank to use the zone's own name.",
                true,
                UserAttributeRequiredForConnectionType.ConnectionTypeAll,
                UserAttributeDataType.String,
                string.Empty);

            AddUserAttribute(
                UserAttributeType.OrgSpecific,
                ClimateSyncZoneAttributes.HotWaterId,
                "Temperature list instead of dial",
                "Ticked, this zone is controlled with a list of temperatures instead of the usual climate dial. The dial handles the full range including hot water, so leave this unticked unless a particular zone does better with a list.",
                true,
                UserAttributeRequiredForConnectionType.ConnectionTypeAll,
                UserAttributeDataType.Boolean,
                "false");

            // One enable tick per configurable mode, defaulting to on, and below it one name
            // override each; the ids come from the attributes helper so ApplyBooleanAttribute and
            // ApplyTextAttribute can match them back.
            foreach (HvacMode mode in ClimateSyncZoneConfig.ConfigurableModes)
            {
                string label = ClimateSyncCatalog.DisplayName(mode);
                AddUserAttribute(
                    UserAttributeType.OrgSpecific,
                    ClimateSyncZoneAttributes.ModeEnabledId(mode),
                    "Offer " + label,
                    "Tick if this zone can run " + label + ". Untick to hide it from the mode list.",
                    true,
                    UserAttributeRequiredForConnectionType.ConnectionTypeAll,
                    UserAttributeDataType.Boolean,
                    "true");
            }

            foreach (HvacMode mode in ClimateSyncZoneConfig.ConfigurableModes)
            {
                string label = ClimateSyncCatalog.DisplayName(mode);
                AddUserAttribute(
                    UserAttributeType.OrgSpecific,
                    ClimateSyncZoneAttributes.ModeNameId(mode),
                    "Name for " + label,
                    "What to call " + label + " in this zone (for example UFH, Radiator or Towel Radiator). Leave blank to use the name set on the ClimateSync board.",
                    true,
                    UserAttributeRequiredForConnectionType.ConnectionTypeAll,
                    UserAttributeDataType.String,
                    string.Empty);
            }

            // Fan tick boxes cover every fan speed in the catalogue, each defaulting to offered.
            foreach (FanSpeed fan in ClimateSyncCatalog.AllFanSpeeds)
            {
                string label = ClimateSyncCatalog.DisplayName(fan);
                AddUserAttribute(
                    UserAttributeType.OrgSpecific,
                    ClimateSyncZoneAttributes.FanEnabledId(fan),
                    "Offer fan " + label,
                    "Tick if this zone supports the " + label + " fan speed.",
                    true,
                    UserAttributeRequiredForConnectionType.ConnectionTypeAll,
                    UserAttributeDataType.Boolean,
                    "true");
            }
        }

        /// <summary>
        /// Lists are rebuilt only when ApplyBooleanAttribute reports that the attribute mattered;
        /// an unchanged On/Off or list tick, or an unknown id, leaves them alone.
        /// </summary>
        private void ApplyTickBoxAttribute(string attributeId, bool value)
        {
            if (ApplyBooleanAttribute(attributeId, value))
            {
                RefreshCatalogues();
            }
        }

        private void ApplyTextAttribute(string attributeId, string value)
        {
            bool asBool;
            // A text value reading true or false, in any case and trimmed, is first tried as a
            // tick box; if the id is not a tick box or nothing changed, the value falls through to
            // the name handlers below.
            if (bool.TryParse((value ?? string.Empty).Trim(), out asBool) && ApplyBooleanAttribute(attributeId, asBool))
            {
                RefreshCatalogues();
                return;
            }

            // Trimmed name for the On/Off control; blank makes the control use the zone name.
            // ApplySetpointRange is where the label is actually applied.
            if (attributeId == ClimateSyncZoneAttributes.OnOffNameId)
            {
                _onOffName = (value ?? string.Empty).Trim();
                ApplySetpointRange();
                RefreshCatalogues();
                return;
            }

            // A mode name override is passed to the config untrimmed; an id that matches nothing
            // here is ignored.
            foreach (HvacMode mode in ClimateSyncZoneConfig.ConfigurableModes)
            {
                if (attributeId == ClimateSyncZoneAttributes.ModeNameId(mode))
                {
                    _config.SetModeNameOverride(mode, value);
                    RefreshCatalogues();
                    return;
                }
            }
        }

        /// <summary>True when an attribute affected anything and the catalogues should be rebuilt.</summary>
        private bool ApplyBooleanAttribute(string attributeId, bool value)
        {
            // The On/Off and list ticks report true only on a real change, since each change
            // re-runs ApplySetpointRange. Mode and fan ticks report true whenever the id matches,
            // even when the value is the same.
            if (attributeId == ClimateSyncZoneAttributes.OnOffId)
            {
                if (_onOffSetting == value)
                {
                    return false;
                }
                _onOffSetting = value;
                ApplySetpointRange();
                return true;
            }

            if (attributeId == ClimateSyncZoneAttributes.HotWaterId)
            {
                if (_hotWaterSetting == value)
                {
                    return false;
                }
                _hotWaterSetting = value;
                ApplySetpointRange();
                return true;
            }

            foreach (HvacMode mode in ClimateSyncZoneConfig.ConfigurableModes)
            {
                if (attributeId == ClimateSyncZoneAttributes.ModeEnabledId(mode))
                {
                    _config.SetModeEnabled(mode, value);
                    return true;
                }
            }

            foreach (FanSpeed fan in ClimateSyncCatalog.AllFanSpeeds)
            {
                if (attributeId == ClimateSyncZoneAttributes.FanEnabledId(fan))
                {
                    _config.SetFanEnabled(fan, value);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the mode and fan lists from the current tick boxes and name overrides,
        /// then publishes them.  Called when a tick box or a name changes.
        /// </summary>
        public void RefreshCatalogues()
        {
            // Replacing the available values changes what the lists offer; the mode value is
            // relabelled too because an override may have renamed the current mode.
            _hvacModeDefinition.AvailableValues = BuildModeValues();
            _fanSpeedDefinition.AvailableValues = BuildFanValues();

            _hvacMode.Value = _config.DisplayName(_currentMode);
            RefreshScheduleCatalogues();
            Commit();
        }

        /// <summary>
        /// The same text is used as the value and both labels, so what the UI shows is exactly what
        /// comes back in a property write; null becomes an empty entry.
        /// </summary>
        private static IPropertyAvailableValue AvailableValue(string text)
        {
            string value = text ?? string.Empty;
            return new PropertyAvailableValue<string>(value, DevicePropertyType.String, value, value);
        }

        private List<IPropertyAvailableValue> BuildModeValues()
        {
            List<IPropertyAvailableValue> values = new List<IPropertyAvailableValue>();
            foreach (HvacMode mode in _config.EnabledModes())
            {
                values.Add(AvailableValue(_config.DisplayName(mode)));
            }
            return values;
        }

        private List<IPropertyAvailableValue> BuildFanValues()
        {
            List<IPropertyAvailableValue> values = new List<IPropertyAvailableValue>();
            foreach (FanSpeed fan in _config.EnabledFans())
            {
                values.Add(AvailableValue(ClimateSyncCatalog.DisplayName(fan)));
            }
            return values;
        }

        // ------------------------------------------------------------------
        // Driven by the gateway
        // ------------------------------------------------------------------

        public void SetConnectionStatus(bool connected)
        {
            // Only a change does anything; going offline sets the tile to Offline at once, while
            // coming back online waits for the next status to rewrite the tile.
            if (Connected == connected)
            {
                return;
            }
            Connected = connected;
            if (!connected)
            {
                _tileStatus.Value = "Offline";
                Commit();
            }
        }

        public void UpdateFromStatus(ZoneStatus status, bool online)
        {
            // A null status or one for a different zone number is ignored.
            if (status == null || status.ZoneNumber != ZoneNumber)
            {
                return;
            }

            // An empty reported name keeps the current one, but the title is rewritten on every
            // poll.
            if (!string.IsNullOrEmpty(status.Name))
            {
                _zoneName = status.Name;
            }
            _zoneTitle.Value = _zoneName;

            // Sets Connected directly rather than through SetConnectionStatus; the tile text is
            // set below from the same flag.
            Connected               = online;
            _currentMode            = status.Mode;

            // The board reports its own setpoint range; follow it.
            if (status.SetpointMinC.HasValue && status.SetpointMaxC.HasValue)
            {
                // Taken only when both bounds are present; this overwrites the installer's range
                // and re-runs ApplySetpointRange on every such poll.
                UpdateSetpointRange(status.SetpointMinC.Value, status.SetpointMaxC.Value);
            }

            if (status.SetpointC.HasValue)
            {
                // Rounded half away from zero, so 21.5 reports as 22 and -0.5 as -1;
                // NoteObservedSetpoint widens the range before the value is published.
                int reported = (int)Math.Round(status.SetpointC.Value, MidpointRounding.AwayFromZero);
                NoteObservedSetpoint(reported);
                _deviceSetpointC = reported;

                // While a user setpoint is still in flight the dial keeps what the user asked for
                // rather than snapping back to the last report; the reconcile below decides when
                // the asking is finished with.
                if (!_pendingSetpointC.HasValue)
                {
                    PublishSetpoint(reported);
                }
            }
            // Stored on every poll for ReconcilePendingWrites; a status with no fan keeps the last
            // fan reported.
            _deviceMode = status.Mode;
            if (status.Fan != null)
            {
                _deviceFan = status.Fan.Value;
            }

            // The On/Off control's state is the zone's mode, just shown as two pressable words
            // instead of the word list - so a zone the board turned off by itself shows Off here.
            if (!_pendingMode.HasValue)
            {
                // Any mode but Off counts as On; a zone in Heat, for example, shows On.
                string state = status.Mode == HvacMode.Off ? OffLabel : OnLabel;
                _onOffState.Value = state;
                _lastPublishedOnOff = state;
            }

            if (status.RoomTempC.HasValue)
            {
                // Without a reading the numeric property keeps its last value while the text
                // switches to "No reading".
                _currentTemperature.Value = status.RoomTempC.Value;
            }
            _currentTempText.Value = status.RoomTempC.HasValue
                ? FormatTemp(status.RoomTempC.Value)
                : "No reading";

            // Like the On/Off state, the mode and fan labels keep the user's pending choice until
            // it is confirmed or given up.
            if (!_pendingMode.HasValue)
            {
                _hvacMode.Value = _config.DisplayName(status.Mode);
            }
            if (status.Fan != null && !_pendingFan.HasValue)
            {
                _fanSpeed.Value = ClimateSyncCatalog.DisplayName(status.Fan.Value);
            }

            // Icon and word both come from the power flag and the current action; see ModeIconFor
            // and CurrentTempLabelFor.
            _modeIcon.Value         = ModeIconFor(status);
            _currentTempLabel.Value = CurrentTempLabelFor(status);

            _tileStatus.Value    = TileStatusFor(status, online);
            _statusText.Value    = status.Summary();
            // On an On/Off zone the status header only shows when there is an alert to show.
            _floorTempText.Value = status.FloorTempC.HasValue
                ? FormatTemp(status.FloorTempC.Value)
                : "No sensor";
            // The alert text is shown only while HasAlert is set, so it clears as soon as the
            // alert does.
            _alertText.Value     = status.HasAlert ? status.AlertText : "";
            _alertVisible.Value  = status.HasAlert;
            // Hidden only on an On/Off zone with no alert; ApplySetpointRange turns it back on for
            // any other control.
            _showStatusHeader.Value = !_useOnOff || status.HasAlert;

            // Commit first so this poll's values are published even while writes are resent; a
            // give-up in ReconcilePendingWrites commits again with the reverted value.
            Commit();
            ReconcilePendingWrites();
        }

        /// <summary>
        /// Puts back a setpoint, mode or fan speed the board has not confirmed, a few times
        /// each.  Each flag carries its own retry count: a mode written with the fan left at
        /// Auto comes back correct on the first poll, but that must not make a pending fan
        /// write look finished.
        /// </summary>
        private void ReconcilePendingWrites()
        {
            // Compared with the value stored from this poll, or, if this poll had no setpoint,
            // with the last one reported.
            if (_pendingSetpointC.HasValue)
            {
                if (_deviceSetpointC == _pendingSetpointC)
                {
                    _pendingSetpointC = null;
                }
                else if (_setpointRetriesLeft-- > 0)
                {
                    // Resent with the same value; the next poll runs this check again.
                    _gateway.SetZoneSetpoint(ZoneNumber, _pendingSetpointC.Value);
                }
                else
                {
                    // Retries used up: the pending value is dropped and the board's report shown,
                    // or, if the board has never reported one, the user's value stays on the dial.
                    Log("Zone " + ZoneNumber + " would not take setpoint " + _pendingSetpointC.Value + "C");
                    _pendingSetpointC = null;
                    if (_deviceSetpointC.HasValue)
                    {
                        PublishSetpoint(_deviceSetpointC.Value);
                    }
                    Commit();
                }
            }

            // Same confirm, resend and give-up steps for the mode. On give-up the mode label
            // reverts; the On/Off state is rewritten by the next poll, now that nothing is
            // pending.
            if (_pendingMode.HasValue)
            {
                if (_deviceMode == _pendingMode)
                {
                    _pendingMode = null;
                }
                else if (_modeRetriesLeft-- > 0)
                {
                    _gateway.SetZoneMode(ZoneNumber, _pendingMode.Value);
                }
                else
                {
                    Log("Zone " + ZoneNumber + " would not take mode " + _pendingMode.Value);
                    _pendingMode = null;
                    if (_deviceMode != null)
                    {
                        _hvacMode.Value = _config.DisplayName(_deviceMode.Value);
                    }
                    Commit();
                }
            }

            // Same steps for the fan. While the board has never reported a fan, _deviceFan stays
            // null, so a pending fan never matches and is given up after the retries.
            if (_pendingFan.HasValue)
            {
                if (_deviceFan == _pendingFan)
                {
                    _pendingFan = null;
                }
                else if (_fanRetriesLeft-- > 0)
                {
                    _gateway.SetZoneFanSpeed(ZoneNumber, _pendingFan.Value);
                }
                else
                {
                    Log("Zone " + ZoneNumber + " would not take fan speed " + _pendingFan.Value);
                    _pendingFan = null;
                    if (_deviceFan != null)
                    {
                        _fanSpeed.Value = ClimateSyncCatalog.DisplayName(_deviceFan.Value);
                    }
                    Commit();
                }
            }
        }

        /// <summary>
        /// Reapply the channel's range when the gateway's snapshot arrives, without waiting for
        /// the first zone line to land.
        /// </summary>
        public void UpdateSetpointRange(double minC, double maxC)
        {
            // Overwrites the installer's range with the given one, so SetpointRangeLabel and
            // NoteObservedSetpoint use it from then on.
            _installerMinC = minC;
            _installerMaxC = maxC;
            ApplySetpointRange();
        }

        /// <summary>
        /// The board reported a setpoint outside the configured range.  Widen the dial (and for a
        /// list zone, the list) to include what the board is actually quoting, rather than showing
        /// it out of range.
        /// </summary>
        private void NoteObservedSetpoint(double celsius)
        {
            // Inside the range nothing is recorded; an earlier out-of-range value is kept, so the
            // widening stays once it has happened.
            if (celsius >= _installerMinC && celsius <= _installerMaxC)
            {
                return;
            }
            // The same out-of-range value on every poll would otherwise rebuild the lists each
            // time; only one observed value is kept, and a different one replaces it.
            if (_observedSetpointC.HasValue && _observedSetpointC.Value == celsius)
            {
                return;
            }

            _observedSetpointC = celsius;
            ApplySetpointRange();
        }

        private void ApplySetpointRange()
        {
            // Example: range 5 to 35 and the board reports 60, so max becomes 60 and the dial, the
            // list and the schedule setpoint choices all run 5 to 60. Floor and ceiling only
            // matter for a fractional value; UpdateFromStatus passes whole numbers.
            double min = _installerMinC;
            double max = _installerMaxC;
            if (_observedSetpointC.HasValue)
            {
                if (_observedSetpointC.Value < min)
                {
                    min = Math.Floor(_observedSetpointC.Value);
                }
                if (_observedSetpointC.Value > max)
                {
                    max = Math.Ceiling(_observedSetpointC.Value);
                }
            }

            _setpointDefinition.MinValue = min;
            _setpointDefinition.MaxValue = max;

            // Previous choices are kept only to detect a change of control for the log.
            bool wasList = _useSetpointList;
            bool wasOnOff = _useOnOff;
            // On/Off wins over the list tick: with both ticked the zone is an On/Off switch.
            _useOnOff = _onOffSetting;
            _useSetpointList = !_useOnOff && _hotWaterSetting;

            // The constructor's own pass is not a change worth logging.
            if (_uiReady && (wasList != _useSetpointList || wasOnOff != _useOnOff))
            {
                ClimateSyncDiag.Write("zone" + ZoneNumber,
                    "control is now " + (_useOnOff ? "an On/Off switch" : (_useSetpointList ? "the temperature list" : "the dial")) +
                    " (range " + min + "-" + max + ", hot water tick " + _hotWaterSetting + ", on/off tick " + _onOffSetting + ")");
            }

            // Null only if called before the properties exist; the flags show exactly one of dial,
            // list or On/Off control.
            if (_showThermostat != null)
            {
                _showThermostat.Value = !_useOnOff && !_useSetpointList;
                _showSetpointList.Value = _useSetpointList;
                _showOnOff.Value = _useOnOff;
                _showModeAndFan.Value = !_useOnOff;
                // An On/Off zone reports much less than a real thermostat, so the sensor and standby
                // rows are left off it rather than sitting empty; a proper zone keeps its header row.
                _showStatusRows.Value = !_useOnOff;
                if (!_useOnOff)
                {
                    _showStatusHeader.Value = true;
                }
                // A blank On/Off name falls back to the zone name as it stands at this moment.
                _onOffLabel.Value = string.IsNullOrEmpty(_onOffName) ? _zoneName : _onOffName;

                // The list is rebuilt for the new range; its selected label follows the board's
                // setpoint unless a user value is still pending.
                _setpointTextDefinition.AvailableValues = SetpointListValues(min, max);
                if (_deviceSetpointC.HasValue && !_pendingSetpointC.HasValue)
                {
                    _setpointText.Value = SetpointLabel(_deviceSetpointC.Value);
                }
            }

            if (_uiReady)
            {
                RefreshScheduleCatalogues();
            }
        }

        /// <summary>
        /// Reports the list choice as last applied by ApplySetpointRange, not the raw tick box.
        /// </summary>
        public bool UsesSetpointList
        {
            get { return _useSetpointList; }
        }

        public string SetpointRangeLabel
        {
            // The casts truncate, so a range of 5.9 to 35.4 reads "5-35C".
            get { return ((int)_installerMinC) + "-" + ((int)_installerMaxC) + "C"; }
        }

        private static List<IPropertyAvailableValue> SetpointListValues(double minC, double maxC)
        {
            // Math.Round without a mode rounds halves to even, so 4.5 gives 4 and 5.5 gives 6; a
            // reversed range collapses to the single value min.
            int min = (int)Math.Round(minC);
            int max = (int)Math.Round(maxC);
            if (max < min)
            {
                max = min;
            }

            List<string> labels = new List<string>();
            for (int celsius = min; celsius <= max; celsius++)
            {
                labels.Add(SetpointLabel(celsius));
            }
            return Values(labels);
        }

        /// <summary>Everything that draws the zone's temperature, dial or list.</summary>
        private void PublishSetpoint(int celsius)
        {
            // On a list zone the numeric property is left alone; the text label and the
            // last-published value are always updated.
            if (!_useSetpointList)
            {
                _setpoint.Value = celsius;
            }
            _setpointText.Value = SetpointLabel(celsius);
            _lastPublishedSetpointC = celsius;
        }

        /// <summary>
        /// Records what the user wants, shows it at once and sends it.  A value already shown,
        /// or already reported by the board while nothing else is pending, is not sent again.
        /// </summary>
        private void RequestSetpoint(int celsius)
        {
            // Returns before anything is shown or sent when the value is already on display (a
            // pending setpoint stays pending) or, with nothing pending, already what the board
            // reports. Going back to the board's value while another is pending is sent, as the
            // board may already have taken the other.
            if (celsius == _lastPublishedSetpointC || (!_pendingSetpointC.HasValue && celsius == _deviceSetpointC))
            {
                return;
            }

            _pendingSetpointC = celsius;
            // Reset on every request, so each new value gets the full four resends.
            _setpointRetriesLeft = WriteRetries;
            PublishSetpoint(celsius);
            Commit();

            ClimateSyncDiag.Write("zone" + ZoneNumber,
                "user asked for " + celsius + "C (list=" + _useSetpointList + ", range " + _installerMinC + "-" + _installerMaxC + ")");

            // First send; ReconcilePendingWrites makes the resends on later polls.
            _gateway.SetZoneSetpoint(ZoneNumber, celsius);
        }

        /// <summary>Reads the leading number off a formatted temperature label ("45°C", "110°F").</summary>
        private static bool TryParseSetpointLabel(string label, out int celsius)
        {
            celsius = 0;
            if (string.IsNullOrEmpty(label))
            {
                return false;
            }

            // Collects the first run of digits, allowing a minus sign only before any digit, and
            // stops at the first other character after it: "45°C" gives 45, "-5°C" gives -5, "1-2"
            // gives 1 and "abc" fails.
            StringBuilder digits = new StringBuilder();
            foreach (char c in label)
            {
                if (char.IsDigit(c) || (c == '-' && digits.Length == 0))
                {
                    digits.Append(c);
                }
                else if (digits.Length > 0)
                {
                    break;
                }
            }
            return digits.Length > 0
                && int.TryParse(digits.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out celsius);
        }

        protected override string GetUiDefinition(string uiFolderPath)
        {
            // Looked up with the CrestronIO file API; a missing file is logged and null returned.
            string definitionPath = Path.Combine(uiFolderPath, UiDefinitionFileName);
            if (!File.Exists(definitionPath))
            {
                Log(string.Format("ERROR: UI definition not found at '{0}'", definitionPath));
                return null;
            }
            return File.ReadToEnd(definitionPath, Encoding.UTF8);
        }

        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            // Only asks the gateway; new values arrive later through UpdateFromStatus.
            if (command == RefreshCommand)
            {
                _gateway.RequestRefresh();
                return new OperationResult(OperationResultCode.Success);
            }
            if (DoScheduleCommand(command))
            {
                return new OperationResult(OperationResultCode.Success);
            }
            // Unknown commands, including an EditSchedule suffix that is not a number, are logged
            // but still answered with Success.
            Log("Unhandled command: " + command);
            return new OperationResult(OperationResultCode.Success);
        }

        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            switch (propertyKey)
            {
                case SetpointKey:
                    // On a list zone a numeric setpoint write is answered with Success but nothing
                    // is sent.
                    if (_useSetpointList)
                    {
                        // The dial is hidden on a list zone, so a numeric setpoint is refused and only noted.
                        ClimateSyncDiag.Write("zone" + ZoneNumber,
                            "IGNORED a write of " + (value == null ? null : value.ToString()) + " to the numeric setpoint (dial is hidden)");
                        return new OperationResult(OperationResultCode.Success);
                    }
                    double asNumber;
                    // Accepts integer, floating and numeric text values through TryToDouble; 21.5
                    // is requested as 22.
                    if (!TryToDouble(value, out asNumber))
                    {
                        return new OperationResult(OperationResultCode.Error,
                                                   "Setpoint must be a number");
                    }
                    RequestSetpoint((int)Math.Round(asNumber, MidpointRounding.AwayFromZero));
                    return new OperationResult(OperationResultCode.Success);

                case SetpointTextKey:
                    // A value that is not a string becomes null here and fails the parse with an
                    // error result.
                    string label = value as string;
                    int fixedSetpoint;
                    if (TryParseSetpointLabel(label, out fixedSetpoint))
                    {
                        RequestSetpoint(fixedSetpoint);
                        return new OperationResult(OperationResultCode.Success);
                    }
                    return new OperationResult(OperationResultCode.Error,
                                               "Unknown temperature: " + label);

                case OnOffStateKey:
                {
                    string chosen = value as string;
                    // A value equal to the last published state is taken as an echo, not a press,
                    // and changes nothing; a pending mode stays pending.
                    if (chosen == _lastPublishedOnOff)
                    {
                        return new OperationResult(OperationResultCode.Success);
                    }

                    // On means Fan mode; any other value, including null, means Off. The state and
                    // current mode are shown before the board is asked.
                    HvacMode onOffMode = chosen == OnLabel ? HvacMode.Fan : HvacMode.Off;
                    _onOffState.Value = chosen;
                    _lastPublishedOnOff = chosen;
                    _currentMode = onOffMode;
                    Commit();

                    // Nothing is sent when the board already reports that mode and no other is
                    // pending.
                    if (_deviceMode == onOffMode && !_pendingMode.HasValue)
                    {
                        return new OperationResult(OperationResultCode.Success);
                    }

                    _pendingMode = onOffMode;
                    _modeRetriesLeft = WriteRetries;
                    _gateway.SetZoneMode(ZoneNumber, onOffMode);
                    return new OperationResult(OperationResultCode.Success);
                }
            }

            if (propertyKey == HvacModeKey)
            {
                // Resolved through the config, so an overridden display name selects its mode.
                string label = value as string;
                HvacMode mode;
                if (!_config.TryResolveMode(label, out mode))
                {
                    return new OperationResult(OperationResultCode.Error,
                                               "Unknown HVAC mode: " + label);
                }

                _currentMode = mode;   // reflect immediately; the status payload confirms it
                _hvacMode.Value = _config.DisplayName(mode);
                Commit();

                // A mode the board already reports sends nothing, unless another mode is still
                // pending, which the board may already have taken.
                if (_deviceMode == mode && !_pendingMode.HasValue)
                {
                    return new OperationResult(OperationResultCode.Success);
                }

                _pendingMode = mode;
                _modeRetriesLeft = WriteRetries;
                _gateway.SetZoneMode(ZoneNumber, mode);
                return new OperationResult(OperationResultCode.Success);
            }

            if (propertyKey == FanSpeedKey)
            {
                string label = value as string;
                // Parsed by the catalogue into an out argument; the label written back is the
                // catalogue's display name for the parsed speed.
                FanSpeed fan = default(FanSpeed);
                if (!ClimateSyncCatalog.TryParseFanLabel(label, out fan))
                {
                    return new OperationResult(OperationResultCode.Error,
                                               "Unknown fan speed: " + label);
                }

                _fanSpeed.Value = ClimateSyncCatalog.DisplayName(fan);
                Commit();

                if (_deviceFan == fan && !_pendingFan.HasValue)
                {
                    return new OperationResult(OperationResultCode.Success);
                }

                _pendingFan = fan;
                _fanRetriesLeft = WriteRetries;
                _gateway.SetZoneFanSpeed(ZoneNumber, fan);
                return new OperationResult(OperationResultCode.Success);
            }

            // Every other key goes to the schedule editor, which ignores keys it does not know;
            // the answer is Success either way.
            SetSchedulePropertyValue<T>(propertyKey, value);
            return new OperationResult(OperationResultCode.Success);
        }

        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            return new OperationResult(OperationResultCode.Success);
        }

        // ------------------------------------------------------------------
        // Programming surface, for sequences
        // ------------------------------------------------------------------

        public List<string> GetModeNames()
        {
            // These two lists feed the DynamicAvailableValues of SetMode and SetFanSpeed, so
            // sequences see the same enabled modes and names as the UI.
            List<string> names = new List<string>();
            foreach (HvacMode mode in _config.EnabledModes())
            {
                names.Add(_config.DisplayName(mode));
            }
            return names;
        }

        public List<string> GetFanSpeedNames()
        {
            List<string> names = new List<string>();
            foreach (FanSpeed fan in _config.EnabledFans())
            {
                names.Add(ClimateSyncCatalog.DisplayName(fan));
            }
            return names;
        }

        [Crestron.RAD.Common.Attributes.Programming.ProgrammableOperation("Turn Off")]
        public void TurnOff()
        {
            // Sequence operations write straight to the gateway with no pending value, retry or
            // immediate UI change; the shown state follows the next poll.
            _gateway.SetZoneMode(ZoneNumber, HvacMode.Off);
        }

        [Crestron.RAD.Common.Attributes.Programming.ProgrammableOperation("Set Mode")]
        public void SetMode(
            [Crestron.RAD.Common.Attributes.Programming.Display("Mode")]
            [Crestron.RAD.Common.Attributes.Programming.DynamicAvailableValues("ClimateSyncZoneDevice", "GetModeNames", Crestron.RAD.Common.Attributes.Programming.OperationType.ExtensionDeviceOperation)]
            string mode)
        {
            HvacMode resolved;
            // A mode name that does not resolve is ignored without any message.
            if (_config.TryResolveMode(mode, out resolved))
            {
                _gateway.SetZoneMode(ZoneNumber, resolved);
            }
        }

        [Crestron.RAD.Common.Attributes.Programming.ProgrammableOperation("Set Fan Speed")]
        public void SetFanSpeed(
            [Crestron.RAD.Common.Attributes.Programming.Display("Fan Speed")]
            [Crestron.RAD.Common.Attributes.Programming.DynamicAvailableValues("ClimateSyncZoneDevice", "GetFanSpeedNames", Crestron.RAD.Common.Attributes.Programming.OperationType.ExtensionDeviceOperation)]
            string fanSpeed)
        {
            FanSpeed fan = default(FanSpeed);
            if (ClimateSyncCatalog.TryParseFanLabel(fanSpeed, out fan))
            {
                _gateway.SetZoneFanSpeed(ZoneNumber, fan);
            }
        }

        [Crestron.RAD.Common.Attributes.Programming.ProgrammableOperation("Set Setpoint (°C)")]
        public void SetSetpointCelsius(
            [Crestron.RAD.Common.Attributes.Programming.Display("Setpoint °C")] ushort celsius)
        {
            // The ushort keeps the value at 0 or above; it is not checked against the dial's range
            // here.
            _gateway.SetZoneSetpoint(ZoneNumber, celsius);
        }

        // ------------------------------------------------------------------
        // Presentation
        // ------------------------------------------------------------------

        private static string ModeIconFor(ZoneStatus status)
        {
            // Power off always gives the idle glyph, whatever the mode; the heating and cooling
            // glyphs come from the current action, not the mode.
            if (!status.PowerOn)
            {
                return "#icClimateRegular";
            }
            switch (status.Action)
            {
                case HvacAction.Heating:  return "#icHeatingRegular";
                case HvacAction.Cooling:  return "#icCoolingRegular";
                default:
                    if (status.Mode == HvacMode.Fan)
                    {
                        // A zone running in Fan mode shows the fan glyph rather than the idle
                        // climate glyph.
                        return "#icFanOn";
                    }
                    return "#icClimateRegular";
            }
        }

        private static string CurrentTempLabelFor(ZoneStatus status)
        {
            // Checked first because a zone with no wall unit has nothing after it: no
            // power flag, no current, no mode, and nothing to fault.  "Idle" was the
            // wrong word for a zone that is not anything.
            if (status.InUse == false)
            {
                return "Not in use";
            }

            // Only an explicit false for InUse takes the first branch; after that, power off and
            // then the action decide the word.
            if (!status.PowerOn)
            {
                return OffLabel;
            }

            switch (status.Action)
            {
                case HvacAction.Heating: return "Heating";
                case HvacAction.Cooling: return "Cooling";
                // With no heating or cooling action, "Idle" needs a room reading; without one the
                // label says "No reading".
                default:                 return status.RoomTempC.HasValue ? "Idle" : "No reading";
            }
        }

        private string TileStatusFor(ZoneStatus status, bool online)
        {
            if (!online)
            {
                return "Offline";
            }
            if (status.InUse == false)
            {
                return "Not in use";
            }
            // A mode shown as Heat with 21.46 °C reads "Heat • 21.5°C"; with no reading only the
            // mode name shows.
            string mode = _config.DisplayName(status.Mode);
            return status.RoomTempC.HasValue ? mode + " • " + FormatTemp(status.RoomTempC.Value) : mode;
        }

        private static string FormatTemp(double celsius)
        {
            // Always one decimal with a dot, whatever the controller's culture: 21.46 gives
            // "21.5°C".
            return celsius.ToString("0.0", CultureInfo.InvariantCulture) + "°C";
        }

        private static bool TryToDouble(object value, out double result)
        {
            // Other numeric types such as long or decimal, and null, fall through to false with
            // result 0.
            if (value is int)        { result = (int)value; return true; }
            if (value is double)     { result = (double)value; return true; }
            if (value is ushort)     { result = (ushort)value; return true; }
            if (value is short)      { result = (short)value; return true; }
            if (value is float)      { result = (float)value; return true; }

            string text = value as string;
            if (text != null)
            {
                // Invariant culture, so "21.5" parses but "21,5" does not.
                return double.TryParse(text, NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out result);
            }

            result = 0;
            return false;
        }

        // ------------------------------------------------------------------
        // Schedules
        //
        // One zone's time-of-day events.  Up to eight, each its own row, every
        // property pre-created so the UI layout never changes by insertion.
        // ------------------------------------------------------------------

        public const int MaxScheduleEntries = 8;

        private const string ScheduleSummaryKey = "ScheduleSummary";
        private const string CanAddScheduleKey  = "CanAddSchedule";
        private const string EditTitleKey = "EditTitle";
        private const string EditActiveKey = "EditActive";
        private const string EditHourKey = "EditHour";
        private const string EditMinuteKey = "EditMinute";
        private const string EditDaysKey = "EditDays";
        private const string EditModeKey = "EditMode";
        private const string EditFanKey = "EditFan";
        private const string EditSetpointKey = "EditSetpoint";

        private const string AddScheduleCommand = "AddSchedule";
        private const string DeleteScheduleCommand = "DeleteSchedule";
        private const string EditScheduleCommandPrefix = "EditSchedule";

        private const string UnchangedLabel = "Leave as is";
        private const string ActiveLabel = "Active";
        private const string PausedLabel = "Paused";
        private const string EveryDayLabel = "Every day";
        private const string WeekdaysLabel = "Weekdays";
        private const string WeekendLabel = "Weekend";
        private const string CustomDaysLabel = "Chosen days";
        private const string OnLabel = "On";
        private const string OffLabel = "Off";

        private readonly ClimateSyncSchedule _schedule = new ClimateSyncSchedule();
        /// <summary>
        /// Per-row properties for the eight fixed rows; unused rows are hidden and emptied rather
        /// than removed.
        /// </summary>
        private readonly PropertyValue<string>[] _rowLabels = new PropertyValue<string>[MaxScheduleEntries];
        private readonly PropertyValue<string>[] _rowStatus = new PropertyValue<string>[MaxScheduleEntries];
        private readonly PropertyValue<bool>[] _rowVisible = new PropertyValue<bool>[MaxScheduleEntries];

        private PropertyValue<string> _scheduleSummary;
        private PropertyValue<bool> _canAddSchedule;

        private PropertyValue<string> _editTitle;
        private PropertyValue<string> _editActive;
        private PropertyValue<string> _editHour;
        private PropertyValue<string> _editMinute;
        private PropertyValue<string> _editDays;
        private PropertyValue<string> _editMode;
        private PropertyValue<string> _editFan;
        private PropertyValue<string> _editSetpoint;
        /// <summary>
        /// One On/Off property per weekday, indexed 0 to 6 as ScheduleEntry numbers the days.
        /// </summary>
        private readonly PropertyValue<string>[] _editDay = new PropertyValue<string>[7];

        private PropertyDefinition _editModeDefinition;
        private PropertyDefinition _editFanDefinition;
        private PropertyDefinition _editSetpointDefinition;

        /// <summary>
        /// Id of the entry open in the editor; while it is null or names a deleted entry, editor
        /// writes are ignored.
        /// </summary>
        private string _editingId;

        private void CreateScheduleProperties()
        {
            _scheduleSummary = CreateProperty<string>(new PropertyDefinition(ScheduleSummaryKey, null, DevicePropertyType.String));
            _canAddSchedule = CreateProperty<bool>(new PropertyDefinition(CanAddScheduleKey, null, DevicePropertyType.Boolean));

            for (int row = 0; row < MaxScheduleEntries; row++)
            {
                // Keys are numbered from 1, so row index 0 uses SchedLabel1, SchedStatus1 and
                // SchedVisible1.
                string n = (row + 1).ToString(CultureInfo.InvariantCulture);
                _rowLabels[row] = CreateProperty<string>(new PropertyDefinition("SchedLabel" + n, null, DevicePropertyType.String));
                _rowStatus[row] = CreateProperty<string>(new PropertyDefinition("SchedStatus" + n, null, DevicePropertyType.String));
                _rowVisible[row] = CreateProperty<bool>(new PropertyDefinition("SchedVisible" + n, null, DevicePropertyType.Boolean));
            }

            _editTitle = CreateProperty<string>(new PropertyDefinition(EditTitleKey, null, DevicePropertyType.String));
            _editActive = CreateProperty<string>(new PropertyDefinition(EditActiveKey, null, DevicePropertyType.String,
                                                                        Values(new[] { ActiveLabel, PausedLabel })));

            _editHour = CreateProperty<string>(new PropertyDefinition(EditHourKey, null, DevicePropertyType.String, HourValues()));
            _editMinute = CreateProperty<string>(new PropertyDefinition(EditMinuteKey, null, DevicePropertyType.String, MinuteValues()));
            _editDays = CreateProperty<string>(new PropertyDefinition(EditDaysKey, null, DevicePropertyType.String, DayValues()));

            for (int day = 0; day < 7; day++)
            {
                _editDay[day] = CreateProperty<string>(new PropertyDefinition(
                    "EditDay" + ScheduleEntry.DayName(day), null, DevicePropertyType.String,
                    Values(new[] { OnLabel, OffLabel })));
            }

            // Mode, fan and setpoint definitions are kept because RefreshScheduleCatalogues
            // replaces their values later.
            _editModeDefinition = new PropertyDefinition(EditModeKey, null, DevicePropertyType.String, ModeValues());
            _editMode = CreateProperty<string>(_editModeDefinition);

            _editFanDefinition = new PropertyDefinition(EditFanKey, null, DevicePropertyType.String, FanValues());
            _editFan = CreateProperty<string>(_editFanDefinition);

            _editSetpointDefinition = new PropertyDefinition(EditSetpointKey, null, DevicePropertyType.String, SetpointValues());
            _editSetpoint = CreateProperty<string>(_editSetpointDefinition);
        }

        private static List<IPropertyAvailableValue> Values(IEnumerable<string> labels)
        {
            List<IPropertyAvailableValue> values = new List<IPropertyAvailableValue>();
            foreach (string label in labels)
            {
                values.Add(AvailableValue(label));
            }
            return values;
        }

        private static List<IPropertyAvailableValue> HourValues()
        {
            List<string> labels = new List<string>();
            // "00" to "23", the same two-digit form LoadEditor writes for the hour.
            for (int hour = 0; hour < 24; hour++)
            {
                labels.Add(hour.ToString("00", CultureInfo.InvariantCulture));
            }
            return Values(labels);
        }

        private static List<IPropertyAvailableValue> MinuteValues()
        {
            List<string> labels = new List<string>();
            // Offers 00, 05 and so on up to 55, twelve values; stored minutes off that step are
            // shown rounded by NearestOfferedMinute.
            for (int minute = 0; minute < 60; minute += 5)
            {
                labels.Add(minute.ToString("00", CultureInfo.InvariantCulture));
            }
            return Values(labels);
        }

        private static List<IPropertyAvailableValue> DayValues()
        {
            // Eleven choices: three presets, the seven day names and a label for any other mix.
            // Picking that last one changes nothing, since DayMaskFor returns -1 for it; such
            // masks come from the day buttons.
            List<string> labels = new List<string> { EveryDayLabel, WeekdaysLabel, WeekendLabel };
            for (int day = 0; day < 7; day++)
            {
                labels.Add(ScheduleEntry.DayName(day));
            }
            labels.Add(CustomDaysLabel);
            return Values(labels);
        }

        private List<IPropertyAvailableValue> ModeValues()
        {
            List<string> labels = new List<string>();
            foreach (HvacMode mode in _config.EnabledModes())
            {
                labels.Add(_config.DisplayName(mode));
            }
            return Values(labels);
        }

        private List<IPropertyAvailableValue> FanValues()
        {
            // Leads with "Leave as is", which the editor stores as no fan change.
            List<string> labels = new List<string> { UnchangedLabel };
            foreach (FanSpeed fan in _config.EnabledFans())
            {
                labels.Add(ClimateSyncCatalog.DisplayName(fan));
            }
            return Values(labels);
        }

        private List<IPropertyAvailableValue> SetpointValues()
        {
            List<string> labels = new List<string> { UnchangedLabel };
            // Reads the dial definition's current bounds, so an observed out-of-range setpoint
            // widens the schedule list too; 5 and 35 are used only when a bound is unset.
            int min = (int)Math.Round(_setpointDefinition.MinValue.HasValue ? _setpointDefinition.MinValue.Value : 5);
            int max = (int)Math.Round(_setpointDefinition.MaxValue.HasValue ? _setpointDefinition.MaxValue.Value : 35);
            if (max < min)
            {
                max = min;
            }
            for (int celsius = min; celsius <= max; celsius++)
            {
                labels.Add(SetpointLabel(celsius));
            }
            return Values(labels);
        }

        private static string SetpointLabel(int celsius)
        {
            return celsius.ToString(CultureInfo.InvariantCulture) + "°C";
        }

        /// <summary>
        /// Rebuild every list the schedule editor offers: modes and fan speeds from the
        /// tick boxes, setpoints from the dial's range.  Called when any of those
        /// change.
        /// </summary>
        internal void RefreshScheduleCatalogues()
        {
            if (_editModeDefinition == null)
            {
                return;   // built before the schedule properties were created
            }

            // After the new lists are set, rows and summary are redrawn because mode names in the
            // row labels may have changed.
            _editModeDefinition.AvailableValues = ModeValues();
            _editFanDefinition.AvailableValues = FanValues();
            _editSetpointDefinition.AvailableValues = SetpointValues();
            RefreshScheduleUi();
        }

        private void LoadSchedule()
        {
            try
            {
                // Without a gateway null is passed to Deserialize; any exception from loading or
                // parsing is logged and the UI is still drawn from whatever the schedule then
                // holds.
                string stored = _gateway != null ? _gateway.LoadZoneSchedule(ZoneNumber) : null;
                _schedule.Deserialize(stored);
            }
            catch (Exception ex)
            {
                Log("Could not read the schedule for zone " + ZoneNumber + ": " + ex.Message);
            }
            RefreshScheduleUi();
        }

        private void SaveSchedule()
        {
            try
            {
                if (_gateway != null)
                {
                    // A save error is only logged; the schedule in memory and the UI keep the
                    // change.
                    _gateway.SaveZoneSchedule(ZoneNumber, _schedule.Serialize());
                }
            }
            catch (Exception ex)
            {
                Log("Could not save the schedule for zone " + ZoneNumber + ": " + ex.Message);
            }
        }

        private void RefreshScheduleUi()
        {
            if (_scheduleSummary == null)
            {
                return;   // schedule properties not created yet
            }

            // Rows mirror the entry list in its sorted order: three entries fill rows 1 to 3 and
            // hide rows 4 to 8. Each label reads time, mode name and, if set, the setpoint.
            List<ScheduleEntry> entries = _schedule.Entries;
            for (int row = 0; row < MaxScheduleEntries; row++)
            {
                if (row < entries.Count)
                {
                    ScheduleEntry entry = entries[row];
                    _rowLabels[row].Value = entry.TimeLabel + "   " + _config.DisplayName(entry.Mode)
                        + (entry.SetpointC.HasValue ? " " + SetpointLabel(entry.SetpointC.Value) : string.Empty);
                    // A paused entry keeps its row but adds " - paused" after its days.
                    _rowStatus[row].Value = entry.Enabled ? entry.DaysLabel : entry.DaysLabel + " - paused";
                    _rowVisible[row].Value = true;
                }
                else
                {
                    _rowLabels[row].Value = string.Empty;
                    _rowStatus[row].Value = string.Empty;
                    _rowVisible[row].Value = false;
                }
            }

            // Add is offered only below eight entries; DoScheduleCommand refuses past that as
            // well.
            _canAddSchedule.Value = entries.Count < MaxScheduleEntries;
            _scheduleSummary.Value = ScheduleSummaryText(entries);
            Commit();
        }

        private string ScheduleSummaryText(List<ScheduleEntry> entries)
        {
            if (entries.Count == 0)
            {
                return "Not set";
            }

            int active = 0;
            foreach (ScheduleEntry entry in entries)
            {
                if (entry.Enabled)
                {
                    active++;
                }
            }

            if (active == 0)
            {
                return "All paused";
            }

            // The next thing to happen is more useful on the settings page than a
            // bare count - it answers "when will this come on?" without opening the
            // editor.
            string next = NextEntryText(entries);
            // The count is used only when every active entry has no days set, since NextEntryText
            // finds an entry otherwise.
            return next != null ? next : (active + (active == 1 ? " entry" : " entries"));
        }

        private string NextEntryText(List<ScheduleEntry> entries)
        {
            ScheduleEntry best = null;
            int bestMinutes = int.MaxValue;
            // Uses the controller's local clock.
            DateTime now = DateTime.Now;
            int nowMinutes = now.Hour * 60 + now.Minute;

            foreach (ScheduleEntry entry in entries)
            {
                if (!entry.Enabled || entry.DaysMask == 0)
                {
                    continue;
                }

                // Offsets 0 to 7 reach the same weekday next week, so an entry running only today
                // whose time has passed still counts. At 10:00 an entry at 07:00 fails at offset 0
                // (420 - 600 < 0) and is found at offset 7: 7 × 1440 + 420 - 600 = 9900 minutes
                // away.
                for (int offset = 0; offset < 8; offset++)
                {
                    DateTime day = now.AddDays(offset);
                    if (!entry.RunsOn(day.DayOfWeek))
                    {
                        continue;
                    }

                    int minutes = offset * 1440 + entry.Hour * 60 + entry.Minute - nowMinutes;
                    if (minutes < 0)
                    {
                        continue;   // today's time has already gone
                    }

                    // Strict less-than means that among entries due at the same minute the first
                    // in list order wins.
                    if (minutes < bestMinutes)
                    {
                        bestMinutes = minutes;
                        best = entry;
                    }
                    break;   // the first day it runs is as early as this entry gets
                }
            }

            // "Next " plus the entry's own time label and the mode's display name.
            return best == null ? null : "Next " + best.TimeLabel + " " + _config.DisplayName(best.Mode);
        }

        private bool DoScheduleCommand(string command)
        {
            if (command == AddScheduleCommand)
            {
                // A full schedule still reports the command as handled, so nothing is logged.
                if (_schedule.Count >= MaxScheduleEntries)
                {
                    return true;
                }
                // The new entry starts on the default mode, is saved at once and opens in the
                // editor.
                ScheduleEntry added = _schedule.Add(new ScheduleEntry { Mode = DefaultScheduleMode() });
                SaveSchedule();
                _editingId = added.Id;
                LoadEditor(added);
                RefreshScheduleUi();
                return true;
            }

            if (command == DeleteScheduleCommand)
            {
                // Removes the entry open in the editor, if any, closes the editor and saves even
                // when nothing was removed.
                if (!string.IsNullOrEmpty(_editingId))
                {
                    _schedule.Remove(_editingId);
                }
                _editingId = null;
                SaveSchedule();
                RefreshScheduleUi();
                return true;
            }

            if (command.StartsWith(EditScheduleCommandPrefix, StringComparison.Ordinal))
            {
                int row;
                // "EditSchedule3" gives row 3, which opens entries[2].
                if (!int.TryParse(command.Substring(EditScheduleCommandPrefix.Length), NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out row))
                {
                    // A suffix that is not a number is left unhandled, so DoCommand logs it.
                    return false;
                }
                List<ScheduleEntry> entries = _schedule.Entries;
                if (row < 1 || row > entries.Count)
                {
                    return true;   // the row is not visible, so a stale click
                }
                ScheduleEntry entry = entries[row - 1];
                _editingId = entry.Id;
                LoadEditor(entry);
                return true;
            }

            return false;
        }

        /// <summary>
        /// What a new entry starts on: the first of the preferred modes the zone offers,
        /// else its first enabled mode.
        /// </summary>
        private HvacMode DefaultScheduleMode()
        {
            List<HvacMode> enabled = _config.EnabledModes();
            // Preference runs Heat, then RadiantHeat, then Auto; a zone with none of these enabled
            // takes its first enabled mode, or Off if it has none.
            foreach (HvacMode preferred in new[] { HvacMode.Heat, HvacMode.RadiantHeat, HvacMode.Auto })
            {
                if (enabled.Contains(preferred))
                {
                    return preferred;
                }
            }
            return enabled.Count > 0 ? enabled[0] : HvacMode.Off;
        }

        private void LoadEditor(ScheduleEntry entry)
        {
            // Does nothing with no entry or before the schedule properties exist.
            if (entry == null || _editTitle == null)
            {
                return;
            }

            _editTitle.Value = entry.TimeLabel + "   " + entry.DaysLabel;
            _editActive.Value = entry.Enabled ? ActiveLabel : PausedLabel;

            _editHour.Value = entry.Hour.ToString("00", CultureInfo.InvariantCulture);
            // A stored minute off the five-minute step is shown as the nearest offered value; the
            // entry itself keeps its minute.
            _editMinute.Value = NearestOfferedMinute(entry.Minute);
            _editDays.Value = DayLabelFor(entry.DaysMask);
            for (int day = 0; day < 7; day++)
            {
                _editDay[day].Value = entry.DaySelected(day) ? OnLabel : OffLabel;
            }

            // Fan and setpoint show "Leave as is" when the entry has none.
            _editMode.Value = _config.DisplayName(entry.Mode);
            _editFan.Value = entry.Fan.HasValue ? ClimateSyncCatalog.DisplayName(entry.Fan.Value) : UnchangedLabel;
            _editSetpoint.Value = entry.SetpointC.HasValue ? SetpointLabel(entry.SetpointC.Value) : UnchangedLabel;
            Commit();
        }

        private static string NearestOfferedMinute(int minute)
        {
            // Adds 2 and rounds down to a multiple of 5: 42 gives 40, 43 gives 45, 57 gives 55,
            // and 58 gives 60, which is capped to 55.
            int rounded = ((minute + 2) / 5) * 5;
            if (rounded > 55)
            {
                rounded = 55;
            }
            return rounded.ToString("00", CultureInfo.InvariantCulture);
        }

        private static string DayLabelFor(int mask)
        {
            // Masks hold day n at bit n: 127 has all seven bits, 31 bits 0 to 4 and 96 bits 5 and
            // 6; a single bit names that day, and anything else, including 0, gets the mixed-days
            // label.
            if (mask == ScheduleEntry.EveryDayMask) return EveryDayLabel;
            if (mask == ScheduleEntry.WeekdayMask) return WeekdaysLabel;
            if (mask == ScheduleEntry.WeekendMask) return WeekendLabel;
            for (int day = 0; day < 7; day++)
            {
                if (mask == 1 << day)
                {
                    return ScheduleEntry.DayName(day);
                }
            }
            return CustomDaysLabel;
        }

        private static int DayMaskFor(string label)
        {
            // Inverse of DayLabelFor for the offered labels; the mixed-days label and anything
            // unknown give -1, which the caller ignores.
            if (label == EveryDayLabel) return ScheduleEntry.EveryDayMask;
            if (label == WeekdaysLabel) return ScheduleEntry.WeekdayMask;
            if (label == WeekendLabel) return ScheduleEntry.WeekendMask;
            for (int day = 0; day < 7; day++)
            {
                if (label == ScheduleEntry.DayName(day))
                {
                    return 1 << day;
                }
            }
            return -1;
        }

        private void SetSchedulePropertyValue<T>(string propertyKey, T value)
        {
            // Every editor write changes the stored entry directly; it is found by id so the
            // editor keeps its entry after the re-sort below.
            ScheduleEntry entry = _schedule.Find(_editingId);
            if (entry == null)
            {
                return;   // nothing being edited; the UI should not have shown it
            }

            // A value that is not a string becomes null and fails each parser below, except for
            // the Active and day buttons, where null means selected.
            string text = value as string;

            switch (propertyKey)
            {
                case EditActiveKey:
                    // Any text other than the Paused label enables the entry.
                    entry.Enabled = text != PausedLabel;
                    _editActive.Value = entry.Enabled ? ActiveLabel : PausedLabel;
                    break;

                case EditHourKey:
                    int hour;
                    // Non-numbers and hours outside 0 to 23 are dropped without saving; minutes
                    // below likewise accept any 0 to 59, not only the offered five-minute steps.
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out hour)
                        || hour < 0 || hour > 23)
                    {
                        return;
                    }
                    entry.Hour = hour;
                    _editHour.Value = hour.ToString("00", CultureInfo.InvariantCulture);
                    break;

                case EditMinuteKey:
                    int minute;
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out minute)
                        || minute < 0 || minute > 59)
                    {
                        return;
                    }
                    entry.Minute = minute;
                    _editMinute.Value = minute.ToString("00", CultureInfo.InvariantCulture);
                    break;

                case EditDaysKey:
                    int mask = DayMaskFor(text);
                    if (mask < 0)
                    {
                        return;
                    }
                    entry.DaysMask = mask;
                    _editDays.Value = DayLabelFor(mask);
                    for (int day = 0; day < 7; day++)
                    {
                        _editDay[day].Value = entry.DaySelected(day) ? OnLabel : OffLabel;
                    }
                    break;

                case EditModeKey:
                    HvacMode mode;
                    if (!_config.TryResolveMode(text, out mode))
                    {
                        return;
                    }
                    entry.Mode = mode;
                    _editMode.Value = _config.DisplayName(mode);
                    break;

                case EditFanKey:
                    if (text == UnchangedLabel)
                    {
                        entry.Fan = null;
                        _editFan.Value = UnchangedLabel;
                        break;
                    }
                    FanSpeed fan = default(FanSpeed);
                    if (!ClimateSyncCatalog.TryParseFanLabel(text, out fan))
                    {
                        return;
                    }
                    entry.Fan = fan;
                    _editFan.Value = ClimateSyncCatalog.DisplayName(fan);
                    break;

                case EditSetpointKey:
                    if (text == UnchangedLabel)
                    {
                        entry.SetpointC = null;
                        _editSetpoint.Value = UnchangedLabel;
                        break;
                    }
                    int celsius;
                    // Strips the °C suffix, so "45°C" stores 45; the value is not checked against
                    // the dial's range.
                    if (!int.TryParse((text ?? string.Empty).Replace("°C", string.Empty).Trim(),
                                      NumberStyles.Integer, CultureInfo.InvariantCulture, out celsius))
                    {
                        return;
                    }
                    entry.SetpointC = celsius;
                    _editSetpoint.Value = SetpointLabel(celsius);
                    break;

                default:
                    // The seven day buttons.
                    if (SetScheduleDayValue(propertyKey, text, entry))
                    {
                        break;
                    }
                    return;
            }

            // Reached only after a valid change: re-sort, retitle, save and redraw. An invalid
            // value returns earlier, leaving the entry and storage as they were.
            _schedule.Sort();
            _editTitle.Value = entry.TimeLabel + "   " + entry.DaysLabel;
            SaveSchedule();
            RefreshScheduleUi();
        }

        private bool SetScheduleDayValue(string propertyKey, string text, ScheduleEntry entry)
        {
            for (int day = 0; day < 7; day++)
            {
                if (propertyKey != "EditDay" + ScheduleEntry.DayName(day))
                {
                    continue;
                }
                // Any text other than Off selects the day; the preset label is then worked out
                // from the new mask, so a mask that reaches 31 shows the Weekdays label.
                bool selected = text != OffLabel;
                entry.SetDaySelected(day, selected);
                _editDay[day].Value = selected ? OnLabel : OffLabel;
                _editDays.Value = DayLabelFor(entry.DaysMask);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs every entry whose minute fell inside the given window.  Does nothing until
        /// an entry comes due.
        /// </summary>
        public void RunSchedule(DateTime from, DateTime to)
        {
            List<ScheduleEntry> due;
            try
            {
                // The schedule decides which entries fall in the window; if that throws, nothing
                // runs this time and the error is logged.
                due = _schedule.Due(from, to);
            }
            catch (Exception ex)
            {
                Log("Schedule evaluation failed: " + ex.Message);
                return;
            }

            foreach (ScheduleEntry entry in due)
            {
                Apply(entry);
            }

            // Rows and summary are redrawn only after something ran, which moves the next-entry
            // text on.
            if (due.Count > 0)
            {
                RefreshScheduleUi();
            }
        }

        private void Apply(ScheduleEntry entry)
        {
            // Without a gateway the entry is neither logged nor applied.
            if (_gateway == null)
            {
                return;
            }

            // One line per event, so the log shows what the schedule did and when.
            Log(string.Format(CultureInfo.InvariantCulture, "Schedule {0} for zone {1}: {2}{3}{4}",
                entry.TimeLabel, ZoneNumber, _config.DisplayName(entry.Mode),
                entry.SetpointC.HasValue ? " " + SetpointLabel(entry.SetpointC.Value) : string.Empty,
                entry.Fan.HasValue ? " fan " + ClimateSyncCatalog.DisplayName(entry.Fan.Value) : string.Empty));

            // Temperature and speed first, mode last.
            if (entry.SetpointC.HasValue)
            {
                // Each write goes straight to the gateway, with none of the pending and retry
                // tracking used for UI writes; an entry with no setpoint or fan leaves that
                // setting as it is.
                _gateway.SetZoneSetpoint(ZoneNumber, entry.SetpointC.Value);
            }
            if (entry.Fan.HasValue)
            {
                _gateway.SetZoneFanSpeed(ZoneNumber, entry.Fan.Value);
            }
            // The mode is always sent, even when the board already reports it.
            _gateway.SetZoneMode(ZoneNumber, entry.Mode);
        }
    }
}
