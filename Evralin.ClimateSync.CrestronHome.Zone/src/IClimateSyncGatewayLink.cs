/*
 * What a zone device calls on the gateway that owns the board connection: its writes, a refresh,
 * and the store for its schedule. ClimateSyncPlatformProtocol implements it.
 */
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// The gateway as one zone sees it. Zones are numbered 1-8, as on the board.
    /// </summary>
    public interface IClimateSyncGatewayLink
    {
        /// <summary>Sends a setpoint in degrees C for the zone.</summary>
        void SetZoneSetpoint(int zone, double celsius);

        /// <summary>Sends a mode for the zone; Off turns it off.</summary>
        void SetZoneMode(int zone, HvacMode mode);

        /// <summary>Sends a fan speed for the zone.</summary>
        void SetZoneFanSpeed(int zone, FanSpeed fan);

        /// <summary>Asks the board for status now.</summary>
        void RequestRefresh();

        /// <summary>Stores the zone's schedule text.</summary>
        void SaveZoneSchedule(int zone, string data);

        /// <summary>The zone's stored schedule text, or null when there is none.</summary>
        string LoadZoneSchedule(int zone);
    }
}
