/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): the extension device a driver
 * publishes as properties, and the host's side of it. A device creates its properties once,
 * changes their values and commits them; the host sees each value as it was last committed, and
 * reaches the device's UI definition, commands, property writes and user attributes through the
 * public calls at the end of AExtensionDevice.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    /// <summary>One choice a list property offers.</summary>
    public interface IPropertyAvailableValue
    {
        /// <summary>The value a write of this choice carries.</summary>
        object Value { get; }
    }
}

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    /// <summary>One choice a list property offers, with the labels the UI shows for it.</summary>
    public class PropertyAvailableValue<T> : IPropertyAvailableValue
    {
        private readonly T _value;

        public PropertyAvailableValue(T value, DevicePropertyType type, string label, string secondaryLabel)
        {
            _value = value;
        }

        object IPropertyAvailableValue.Value
        {
            get { return _value; }
        }
    }

    /// <summary>What a property is: its key, value type, range and choices.</summary>
    public class PropertyDefinition
    {
        /// <summary>A property with no range or choices.</summary>
        public PropertyDefinition(string key, string name, DevicePropertyType type)
        {
            Key = key;
            Type = type;
        }

        /// <summary>A numeric property with a range.</summary>
        public PropertyDefinition(string key, string name, DevicePropertyType type, double minValue, double maxValue, double step)
            : this(key, name, type)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        /// <summary>A property that offers a list of choices.</summary>
        public PropertyDefinition(string key, string name, DevicePropertyType type, List<IPropertyAvailableValue> availableValues)
            : this(key, name, type)
        {
            AvailableValues = availableValues;
        }

        public string Key { get; private set; }
        public DevicePropertyType Type { get; private set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public List<IPropertyAvailableValue> AvailableValues { get; set; }
    }

    /// <summary>A property as the host sees it: its definition and its last committed value.</summary>
    public abstract class APropertyValue
    {
        protected APropertyValue(PropertyDefinition definition)
        {
            Definition = definition;
        }

        public PropertyDefinition Definition { get; private set; }

        /// <summary>The value as it was at the device's last Commit.</summary>
        public object CommittedValue { get; private set; }

        /// <summary>The value the device holds now.</summary>
        protected abstract object CurrentValue { get; }

        internal void Publish()
        {
            CommittedValue = CurrentValue;
        }
    }

    /// <summary>A property's value, which the device sets and then commits.</summary>
    public class PropertyValue<T> : APropertyValue
    {
        internal PropertyValue(PropertyDefinition definition)
            : base(definition)
        {
        }

        public T Value { get; set; }

        protected override object CurrentValue
        {
            get { return Value; }
        }
    }

    /// <summary>A device the host shows with its own UI, driven by its properties.</summary>
    public abstract class AExtensionDevice
    {
        private readonly List<APropertyValue> _properties = new List<APropertyValue>();

        /// <summary>Online as far as the host shows it.</summary>
        public bool Connected { get; protected set; }

        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }
        public ISerialTransport ConnectionTransport { get; protected set; }

        /// <summary>Where the host's user attribute changes go.</summary>
        public ADriverProtocol DeviceProtocol { get; protected set; }

        /// <summary>Every property, with its definition and last committed value.</summary>
        public IReadOnlyList<APropertyValue> Properties
        {
            get { lock (_properties) return _properties.ToArray(); }
        }

        /// <summary>Adds a property; its value is shown once committed.</summary>
        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            var property = new PropertyValue<T>(definition);
            lock (_properties) _properties.Add(property);
            return property;
        }

        /// <summary>Shows every property's current value.</summary>
        protected void Commit()
        {
            lock (_properties)
            {
                foreach (APropertyValue property in _properties) property.Publish();
            }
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

        public virtual void Dispose()
        {
            if (DeviceProtocol != null) DeviceProtocol.Dispose();
        }

        protected abstract string GetUiDefinition(string uiFolderPath);
        protected abstract IOperationResult DoCommand(string command, string[] parameters);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

        /// <summary>The host asks for the device's UI definition from its UI folder.</summary>
        public string LoadUiDefinition(string uiFolderPath)
        {
            return GetUiDefinition(uiFolderPath);
        }

        /// <summary>The host passes on a command the user gave.</summary>
        public IOperationResult RunCommand(string command, params string[] parameters)
        {
            return DoCommand(command, parameters);
        }

        /// <summary>The host passes on a value the user set.</summary>
        public IOperationResult WriteProperty<T>(string propertyKey, T value)
        {
            return SetDriverPropertyValue(propertyKey, value);
        }

        /// <summary>The host passes on a text user attribute.</summary>
        public void SetUserAttribute(string attributeId, string attributeValue)
        {
            if (DeviceProtocol != null) DeviceProtocol.SetUserAttribute(attributeId, attributeValue);
        }

        /// <summary>The host passes on a tick-box user attribute.</summary>
        public void SetUserAttribute(string attributeId, bool attributeValue)
        {
            if (DeviceProtocol != null) DeviceProtocol.SetUserAttribute(attributeId, attributeValue);
        }
    }
}
