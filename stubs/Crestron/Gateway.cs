/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): the gateway driver the host loads,
 * its protocol with the devices it pairs, and the host's store for driver data. The store is a
 * JSON file named after the driver's class in the working folder, so a second start finds what
 * the first saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Crestron.RAD.DeviceTypes.Gateway
{
    /// <summary>What the host lists for a paired device.</summary>
    public class GatewayPairedDeviceInformation
    {
        public GatewayPairedDeviceInformation(string id, string name, string description, string manufacturer,
                                              string model, string deviceType, string deviceSubType)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>A device the gateway handed to the host.</summary>
    public class PairedDevice
    {
        public PairedDevice(GatewayPairedDeviceInformation information, AExtensionDevice device)
        {
            Information = information;
            Device = device;
        }

        public GatewayPairedDeviceInformation Information { get; internal set; }
        public AExtensionDevice Device { get; private set; }
    }

    /// <summary>A gateway's protocol: it hands the devices it finds to the host.</summary>
    public abstract class AGatewayProtocol : ADriverProtocol
    {
        private readonly List<PairedDevice> _pairedDevices = new List<PairedDevice>();

        protected AGatewayProtocol(ISerialTransport transport, byte id)
            : base(transport, id)
        {
        }

        /// <summary>The devices handed to the host, in the order they came.</summary>
        public IReadOnlyList<PairedDevice> PairedDevices
        {
            get { lock (_pairedDevices) return _pairedDevices.ToArray(); }
        }

        /// <summary>Hands a new device to the host.</summary>
        protected void AddPairedDevice(GatewayPairedDeviceInformation information, AExtensionDevice device)
        {
            lock (_pairedDevices) _pairedDevices.Add(new PairedDevice(information, device));
        }

        /// <summary>Replaces what the host lists for the device paired under <paramref name="id"/>.</summary>
        protected void UpdatePairedDevice(string id, GatewayPairedDeviceInformation information)
        {
            lock (_pairedDevices)
            {
                foreach (PairedDevice paired in _pairedDevices)
                    if (paired.Information.Id == id) paired.Information = information;
            }
        }
    }

    /// <summary>A driver the host loads to reach a hub and the devices behind it.</summary>
    public abstract class AGateway
    {
        private static readonly object SettingsLock = new object();

        /// <summary>Interfaces the driver offers beyond its own class's.</summary>
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();

        public byte Id { get; }
        public int Port { get; }
        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }
        public bool EnableAutoReconnect { get; set; }
        public bool EnableRxDebug { get; set; }
        public bool EnableTxDebug { get; set; }
        public ISerialTransport ConnectionTransport { get; protected set; }
        public ADriverProtocol Protocol { get; protected set; }

        /// <summary>The host's logging settings, as the driver hands them to its parts.</summary>
        protected bool InternalEnableLogging
        {
            get { return EnableLogging; }
        }

        protected Action<string> InternalCustomLogger
        {
            get { return CustomLogger; }
        }

        protected bool InternalEnableRxDebug
        {
            get { return EnableRxDebug; }
        }

        protected bool InternalEnableTxDebug
        {
            get { return EnableTxDebug; }
        }

        /// <summary>Declares a setting for the installer; its values arrive through SetUserAttribute.</summary>
        protected void AddUserAttribute(UserAttributeType type, string attributeId, string label, string description,
                                        bool persistent, UserAttributeRequiredForConnectionType requiredFor,
                                        UserAttributeDataType dataType, string defaultValue)
        {
        }

        /// <summary>Writes a line to the log while logging is on.</summary>
        protected void Log(string message)
        {
            DriverLog.Write(EnableLogging, CustomLogger, message);
        }

        /// <summary>The value saved under <paramref name="key"/>, or null.</summary>
        protected object GetSetting(string key)
        {
            string value;
            return ReadSettings().TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Saves <paramref name="value"/> as text under <paramref name="key"/>.</summary>
        protected void SaveSetting(string key, object value)
        {
            lock (SettingsLock)
            {
                Dictionary<string, string> settings = ReadSettings();
                settings[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                System.IO.File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
            }
        }

        /// <summary>The host connects the driver.</summary>
        public void Connect()
        {
            ConnectionTransport.Start();
        }

        /// <summary>The host disconnects the driver.</summary>
        public void Disconnect()
        {
            ConnectionTransport.Stop();
        }

        /// <summary>The host passes on a user attribute.</summary>
        public void SetUserAttribute(string attributeId, string attributeValue)
        {
            Protocol.SetUserAttribute(attributeId, attributeValue);
        }

        private string SettingsPath
        {
            get { return GetType().Name + ".settings.json"; }
        }

        private Dictionary<string, string> ReadSettings()
        {
            lock (SettingsLock)
            {
                if (!System.IO.File.Exists(SettingsPath)) return new Dictionary<string, string>();
                return JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(SettingsPath));
            }
        }
    }
}
