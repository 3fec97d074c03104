/*
 * Registers a TCP connection with the controller and declares installer attributes for a board
 * label, a name for each configurable heating mode, and a poll interval. Both connection entry
 * points, Initialize with an IPAddress and the capability callback with a host string, go through
 * CreateTransport and then CreateProtocol. The transport therefore takes the driver's logging and
 * reconnect flags, and the protocol gets its settings delegates before it restores zones paired on
 * earlier runs. Failures during construction and zone restore are logged and do not stop the
 * driver.
 */
using System;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Evralin.ClimateSync.CrestronHome.Zone;
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome
{
    /// <summary>
    /// Crestron Home gateway for a ClimateSync board and the zones it controls.
    /// </summary>
    public class ClimateSyncPlatform : AGateway, ITcp
    {
        /// <summary>
        /// Id of the user attribute that sets the poll interval.
        /// </summary>
        public const string PollIntervalAttributeId = "climatesync-poll-interval";

        /// <summary>
        /// Register the connection and create the platform's own capabilities.
        /// </summary>
        public ClimateSyncPlatform()
        {
            // A TypeLoadException from registering the capability or adding attributes is logged
            // and swallowed, so construction still completes; any attributes not yet added at that
            // point are then absent.
            try
            {
                // The capability calls InitializeByAddress with a host string and port, mirroring
                // Initialize, which takes an IPAddress instead.
                Tcp2Capability connection = new Tcp2Capability(InitializeByAddress);
                Capabilities.RegisterInterface(typeof(ITcp2), connection);
                CreateUserAttributes();
            }
            catch (TypeLoadException)
            {
                if (EnableLogging) Log("ClimateSyncPlatform: type load exception during construction");
            }
        }

        /// <summary>
        /// The attributes that configure the device type.
        /// </summary>
        private void CreateUserAttributes()
        {
            AddUserAttribute(UserAttributeType.StandardProperty, ClimateSyncZoneAttributes.BoardLabelId,
                "ClimateSync Board (M1-M16)",
                "Which ClimateSync board this is - M1, M2 ... M16. Leave blank and the board's own " +
                "address is used, which is normally right and keeps two boards from clashing. Set it " +
                "only to override that. It names the board's zones while pairing and keeps them " +
                "separate from other boards' zones, so changing it later re-pairs this board's zones " +
                "as new devices.",
                true, UserAttributeRequiredForConnectionType.Optional,
                UserAttributeDataType.String, string.Empty);

            // One name attribute is added for each mode in ConfigurableModes, each with its own id
            // from BoardModeNameId, so changing that list changes the attributes shown here.
            foreach (HvacMode mode in ClimateSyncZoneConfig.ConfigurableModes)
            {
                string displayName = ClimateSyncCatalog.DisplayName(mode);
                AddUserAttribute(UserAttributeType.StandardProperty,
                    ClimateSyncZoneAttributes.BoardModeNameId(mode),
                    "Name for " + displayName,
                    "What to call " + displayName + " on this board (for example UFH, Radiator or Towel " +
                    "Radiator). Applies to every zone unless that zone overrides it. Leave blank for " +
                    displayName + ".",
                    true, UserAttributeRequiredForConnectionType.Optional,
                    UserAttributeDataType.String, string.Empty);
            }

            // The value starts at 10 seconds; the 3-300 range appears only in the description text
            // and is not checked in this method.
            AddUserAttribute(UserAttributeType.StandardProperty, PollIntervalAttributeId, "Poll Interval (seconds)",
                "How often the zone status table is polled (3-300 seconds).",
                true, UserAttributeRequiredForConnectionType.Always, UserAttributeDataType.Integer, "10");
        }

        /// <summary>
        /// The explicit ITcp implementation exposes the inherited Port value through the interface.
        /// </summary>
        int ITcp.Port
        {
            get { return Port; }
        }

        #region Connection

        public void Initialize(IPAddress ipAddress, int port)
        {
            // The transport is initialized with the address before it is stored and handed to
            // CreateProtocol, so the protocol always receives a configured transport.
            TcpTransport transport = CreateTransport();
            transport.Initialize(ipAddress, port);
            ConnectionTransport = transport;
            Protocol = CreateProtocol(transport);
        }

        private void InitializeByAddress(string address, int port)
        {
            TcpTransport transport = CreateTransport();
            transport.Initialize(address, port);
            ConnectionTransport = transport;
            Protocol = CreateProtocol(transport);
        }

        private TcpTransport CreateTransport()
        {
            // The reconnect and debug flags are read once when the transport is created.
            TcpTransport transport = new TcpTransport { EnableAutoReconnect = EnableAutoReconnect };
            transport.EnableLogging = InternalEnableLogging;
            transport.CustomLogger = InternalCustomLogger;
            transport.EnableRxDebug = InternalEnableRxDebug;
            transport.EnableTxDebug = InternalEnableTxDebug;
            return transport;
        }

        private ClimateSyncPlatformProtocol CreateProtocol(TcpTransport transport)
        {
            ClimateSyncPlatformProtocol protocol = new ClimateSyncPlatformProtocol(transport, Id);
            protocol.EnableLogging = InternalEnableLogging;
            protocol.CustomLogger = InternalCustomLogger;
            // The load and save delegates are assigned before RestorePairedZones runs, so they are
            // already in place during the restore.
            protocol.LoadSetting = GetSetting;
            protocol.StoreSetting = SaveSetting;

            // Put back the zones paired on a previous run.
            try
            {
                protocol.RestorePairedZones();
            }
            catch (Exception ex)
            {
                // A failed restore is only logged; the protocol is still returned and assigned, so
                // the connection continues without the earlier zones.
                if (EnableLogging) Log("ClimateSyncPlatform: could not restore zones - " + ex.Message);
            }
            return protocol;
        }

        #endregion
    }
}
