/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): operation results, the enums the
 * driver names, the connection interfaces and the capability registry a driver offers them
 * through, and the attributes that mark a device's programmable operations.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common
{
    /// <summary>The answer to a command or a property write.</summary>
    public class OperationResult : IOperationResult
    {
        /// <summary>A result with no message.</summary>
        public OperationResult(OperationResultCode code)
            : this(code, string.Empty)
        {
        }

        /// <summary>A result with a message for the user.</summary>
        public OperationResult(OperationResultCode code, string message)
        {
            Code = code;
            Message = message;
        }

        /// <summary>Whether it worked.</summary>
        public OperationResultCode Code { get; private set; }

        /// <summary>What went wrong, or empty.</summary>
        public string Message { get; private set; }
    }

    /// <summary>Offers connecting by host name; each Initialize goes to the driver's callback.</summary>
    public class Tcp2Capability : ITcp2
    {
        private readonly Action<string, int> _initialize;

        /// <summary>Hands each Initialize to <paramref name="initialize"/>.</summary>
        public Tcp2Capability(Action<string, int> initialize)
        {
            _initialize = initialize;
        }

        /// <summary>Sets up the connection to a host name or address and port.</summary>
        public void Initialize(string address, int port)
        {
            _initialize(address, port);
        }
    }

    /// <summary>The interfaces a driver registers beyond the ones its class implements.</summary>
    public class CapabilityRegistry
    {
        private readonly Dictionary<Type, object> _interfaces = new Dictionary<Type, object>();

        /// <summary>Offers <paramref name="implementation"/> as the driver's <paramref name="type"/>.</summary>
        public void RegisterInterface(Type type, object implementation)
        {
            lock (_interfaces) _interfaces[type] = implementation;
        }

        /// <summary>The host's look-up: what the driver registered for the type, or null.</summary>
        public object GetInterface(Type type)
        {
            lock (_interfaces)
            {
                object implementation;
                return _interfaces.TryGetValue(type, out implementation) ? implementation : null;
            }
        }
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    /// <summary>The answer to a command or a property write.</summary>
    public interface IOperationResult
    {
        /// <summary>Whether it worked.</summary>
        OperationResultCode Code { get; }

        /// <summary>What went wrong, or empty.</summary>
        string Message { get; }
    }

    /// <summary>A driver the host connects by IP address and port.</summary>
    public interface ITcp
    {
        /// <summary>Sets up the connection.</summary>
        void Initialize(IPAddress ipAddress, int port);

        /// <summary>The port the driver uses.</summary>
        int Port { get; }
    }

    /// <summary>A driver the host connects by host name and port.</summary>
    public interface ITcp2
    {
        /// <summary>Sets up the connection.</summary>
        void Initialize(string address, int port);
    }
}

namespace Crestron.RAD.Common.Enums
{
    /// <summary>Where a user attribute is shown.</summary>
    public enum UserAttributeType
    {
        StandardProperty,
        OrgSpecific,
    }

    /// <summary>When a user attribute must be set.</summary>
    public enum UserAttributeRequiredForConnectionType
    {
        Optional,
        Always,
        ConnectionTypeAll,
    }

    /// <summary>The type of a user attribute's value.</summary>
    public enum UserAttributeDataType
    {
        String,
        Integer,
        Boolean,
    }

    /// <summary>The type of a device property's value.</summary>
    public enum DevicePropertyType
    {
        String,
        Int32,
        Double,
        Boolean,
    }

    /// <summary>Whether an operation worked.</summary>
    public enum OperationResultCode
    {
        Success,
        Error,
    }

    /// <summary>A command's group; the driver passes numbered values only.</summary>
    public enum CommonCommandGroupType
    {
    }

    /// <summary>A command's place in the send order; the driver passes numbered values only.</summary>
    public enum CommandPriority
    {
    }

    /// <summary>A standard command; the driver passes numbered values only.</summary>
    public enum StandardCommandsEnum
    {
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    /// <summary>The kind of object an operation's available values come from.</summary>
    public enum OperationType
    {
        ExtensionDeviceOperation,
    }

    /// <summary>Marks a public method that sequences may run, under a display name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProgrammableOperationAttribute : Attribute
    {
        /// <summary>Marks the method; the name is what a sequence editor would show.</summary>
        public ProgrammableOperationAttribute(string name)
        {
        }
    }

    /// <summary>The label of an operation's parameter.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class DisplayAttribute : Attribute
    {
        /// <summary>Labels the parameter.</summary>
        public DisplayAttribute(string name)
        {
        }
    }

    /// <summary>Names the method that lists a parameter's choices.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class DynamicAvailableValuesAttribute : Attribute
    {
        /// <summary>The choices come from <paramref name="methodName"/> on <paramref name="typeName"/>.</summary>
        public DynamicAvailableValuesAttribute(string typeName, string methodName, OperationType type)
        {
        }
    }
}
