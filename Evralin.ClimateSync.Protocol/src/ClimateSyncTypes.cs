/*
 * Zone objects keep readings as nullable values, so "not reported" stays distinct from a real
 * reading. Recalculate turns power, mode, relay and temperatures into an Action, and Summary
 * builds a status line from the same fields plus the alert text. ClimateSyncCatalog supplies the
 * heating-mode test and the display names. Action changes only when Recalculate runs, so call it
 * again after updating readings. Clone gives shallow copies made with MemberwiseClone.
 */
using System;
using System.Collections.Generic;

namespace Evralin.ClimateSync.Protocol
{
    public enum HvacMode
    {
        Off = 0,
        Cool = 1,
        Heat = 2,
        Auto = 3,
        Dry = 4,
        RadiantHeat = 5,
        Fan = 6,
        CombinedHeat = 7,
    }

    public enum FanSpeed
    {
        Auto = 0,
        VeryLow = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Top = 5,
    }

    public enum HvacAction
    {
        Idle = 0,
        Heating = 1,   // relay on, or room below setpoint when no relay reading
        Cooling = 2,   // cooling / dry with room above setpoint
    }

    public sealed class ZoneStatus
    {
        public ZoneStatus(int zoneNumber)
        {
            this.ZoneNumber = zoneNumber;
            // "----" is the placeholder that HasError treats as no error, so a new zone starts
            // with no error.
            this.ErrorCode = "----";
        }

        public int ZoneNumber { get; private set; }

        // Basic state
        public string Name { get; set; }
        public bool? InUse { get; set; }
        public bool PowerOn { get; set; }
        public bool? Relay { get; set; }
        public HvacMode Mode { get; set; }
        public FanSpeed? Fan { get; set; }

        // Temperatures (degrees C)
        public double? SetpointC { get; set; }
        public double? SetpointMinC { get; set; }
        public double? SetpointMaxC { get; set; }
        public double? RoomTempC { get; set; }
        public double? FloorTempC { get; set; }
        public double? RcTempC { get; set; }
        public double? AcTempC { get; set; }

        // Alerts & errors
        public string ErrorCode { get; set; }
        public bool FloorAlert { get; set; }

        // What the unit is doing, as derived by Recalculate.
        public HvacAction Action { get; private set; }

        public bool HasError
        {
            get
            {
                // A null code counts as "----". The values "----", "-" and the empty string all
                // mean no error, and any other text counts as an error.
                string code = this.ErrorCode ?? "----";
                return code != "----" && code != "-" && code.Length > 0;
            }
        }

        public bool HasAlert
        {
            get
            {
                return this.FloorAlert || this.HasError;
            }
        }

        public string AlertText
        {
            get
            {
                List<string> parts = new List<string>();
                if (this.HasError) parts.Add("Error " + this.ErrorCode);
                if (this.FloorAlert) parts.Add("Floor limit / filter warning");
                // Returns an empty string when there is neither an error nor a floor alert.
                return string.Join("; ", parts.ToArray());
            }
        }

        // Derive the action from already-known data (best-effort).
        public void Recalculate()
        {
            HvacAction action = HvacAction.Idle;
            // Every temperature comparison below needs both values, so a missing setpoint or room
            // reading never yields Cooling, and yields Heating only from the relay.
            bool havePair = this.SetpointC.HasValue && this.RoomTempC.HasValue;
            if (this.PowerOn)
            {
                // Cool and Dry only ever cool, and only while the room is strictly above setpoint.
                // For example, setpoint 22.0 and room 22.0 stays Idle.
                if (this.Mode == HvacMode.Cool || this.Mode == HvacMode.Dry)
                {
                    if (havePair && this.RoomTempC.Value > this.SetpointC.Value)
                    {
                        action = HvacAction.Cooling;
                    }
                }
                else if (ClimateSyncCatalog.IsHeatingMode(this.Mode))
                {
                    // A relay reading overrides temperatures: relay false gives Idle even if the
                    // room is below setpoint.
                    if (this.Relay.HasValue)
                    {
                        if (this.Relay.Value) action = HvacAction.Heating;
                    }
                    else if (havePair && this.RoomTempC.Value < this.SetpointC.Value)
                    {
                        // Fallback: without a relay reading, heating is assumed while below setpoint.
                        action = HvacAction.Heating;
                    }
                }
                else if (this.Mode == HvacMode.Auto)
                {
                    // The relay is checked first, so relay true means Heating even with room 23
                    // above setpoint 21. Relay false with room 19 below setpoint 21 stays Idle,
                    // because the last branch needs no relay reading.
                    if (this.Relay == true)
                    {
                        action = HvacAction.Heating;
                    }
                    else if (havePair && this.RoomTempC.Value > this.SetpointC.Value)
                    {
                        action = HvacAction.Cooling;
                    }
                    else if (!this.Relay.HasValue && havePair && this.RoomTempC.Value < this.SetpointC.Value)
                    {
                        action = HvacAction.Heating;
                    }
                }
            }
            // Power off, and the Off and Fan modes, fall through to Idle.
            this.Action = action;
        }

        public ZoneStatus Clone()
        {
            // Every property is a value type or an immutable string, so editing the copy leaves
            // the original unchanged.
            return (ZoneStatus)this.MemberwiseClone();
        }

        public string Summary()
        {
            // An InUse of false short-circuits before any other field is read, and an unknown
            // InUse gives an empty string.
            if (this.InUse == false) return "Not in use";
            if (!this.InUse.HasValue) return "";

            List<string> parts = new List<string>();
            if (!this.PowerOn)
            {
                parts.Add("Off");
            }
            else
            {
                parts.Add("On");
                parts.Add(ClimateSyncCatalog.DisplayName(this.Mode));
                if (this.Fan.HasValue)
                {
                    parts.Add("Fan " + ClimateSyncCatalog.DisplayName(this.Fan.Value));
                }
                // Only a relay reading of true adds "Calling", and only while powered on.
                if (this.Relay == true) parts.Add("Calling");
            }
            // InvariantCulture keeps the decimal point as "." in every locale, so a setpoint of 20
            // renders "Set 20.0C".
            if (this.SetpointC.HasValue) parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Set {0:0.0}C", this.SetpointC.Value));
            if (this.RoomTempC.HasValue) parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Room {0:0.0}C", this.RoomTempC.Value));
            if (this.FloorTempC.HasValue) parts.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Floor {0:0.0}C", this.FloorTempC.Value));
            if (this.HasAlert) parts.Add("[" + this.AlertText + "]");
            // Parts are joined with " | ", and the alert text goes last in brackets.
            return string.Join(" | ", parts.ToArray());
        }
    }

    public sealed class ControllerIdentity
    {
        public string DeviceName { get; set; }
        public string Mac { get; set; }
        public string FirmwareVersion { get; set; }
        public string ModbusSlaveId { get; set; }
        public int? SwaAddress { get; set; }

        public ControllerIdentity Clone()
        {
            // A shallow copy, which is independent of the original because the fields are strings
            // and a nullable int.
            return (ControllerIdentity)this.MemberwiseClone();
        }
    }
}
