/*
 * Does Crestron Home's part, through the stubs/Crestron stand-in, and no more: creates
 * ClimateSyncPlatform with logging on, connects it to the board, and passes each typed command to
 * the gateway or to a zone it paired. Driver log lines go to standard error, answers to standard
 * output.
 *
 *   dotnet run --project example -- <address> [port]
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Evralin.ClimateSync.CrestronHome;
using Evralin.ClimateSync.CrestronHome.Zone;

namespace Evralin.ClimateSync.Example
{
    /// <summary>
    /// Runs ClimateSyncPlatform from a console. Main connects the platform to a board address, then
    /// reads commands line by line. Run sends each command either to the gateway's user attributes
    /// or to a paired ClimateSyncZoneDevice. Set, Operate and Describe turn typed text into calls
    /// and turn results back into printable text. The loop stops at "quit" or at end of input, and
    /// then the platform is disconnected.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "commands: attr <id> <value> | zones | show <zone> | set <zone> <key> <value> | cmd <zone> <command> | "
            + "zattr <zone> <id> <value> | op <zone> TurnOff|SetMode|SetFanSpeed|SetSetpointCelsius [value] | ui <zone> | quit";

        public static int Main(string[] args)
        {
            // Without an address there is nothing to connect to, so the program exits with code 2;
            // a normal end returns 0.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <address> [port]");
                return 2;
            }
            // The default port 10102 is the same one the board's Main listens on by default; a
            // port that is not a number makes int.Parse throw.
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 10102;

            var platform = new ClimateSyncPlatform { EnableLogging = true, EnableAutoReconnect = true };
            // A literal IP address goes to the platform's own Initialize, while anything else,
            // such as a host name, goes through the ITcp2 capability the platform registered;
            // GetInterface returns null when nothing is registered for ITcp2.
            if (System.Net.IPAddress.TryParse(args[0], out _))
                platform.Initialize(IPAddress.Parse(args[0]), port);
            else
                ((ITcp2)platform.Capabilities.GetInterface(typeof(ITcp2))).Initialize(args[0], port);
            platform.Connect();

            // Zones are found through this protocol's PairedDevices, so a command can only reach a
            // zone the gateway has already paired.
            var protocol = (AGatewayProtocol)platform.Protocol;
            string uiFolder = Path.Combine(AppContext.BaseDirectory, "UiDefinitions");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0) continue;
                // Splitting with a limit of 4 keeps everything after the third space in the last
                // word, so "set 2 k a b" gives "set", "2", "k", "a b" and a value may contain
                // spaces.
                Console.WriteLine(Run(platform, protocol, uiFolder, line.Trim().Split(' ', 4)));
            }
            platform.Disconnect();
            return 0;
        }

        /// <summary>One typed command; returns what to print.</summary>
        private static string Run(ClimateSyncPlatform platform, AGatewayProtocol protocol, string uiFolder, string[] words)
        {
            if (words[0] == "zones")
            {
                // Each pairing prints as zone number, device id and name; the cast expects every
                // paired device to be a ClimateSyncZoneDevice.
                return string.Join(Environment.NewLine, protocol.PairedDevices.Select(
                    p => ((ClimateSyncZoneDevice)p.Device).ZoneNumber + "  " + p.Information.Id + "  " + p.Information.Name));
            }
            if (words[0] == "attr" && words.Length >= 3)
            {
                // Joining from index 2 rebuilds the value that the split separated, so "attr a b
                // c" sets attribute a to "b c".
                platform.SetUserAttribute(words[1], string.Join(" ", words.Skip(2)));
                return "ok";
            }
            int zone;
            ClimateSyncZoneDevice device = null;
            // Every remaining command names a zone in words[1]; a number with no paired device
            // gets its own message, while a missing or non-numeric zone falls through to the usage
            // text.
            if (words.Length >= 2 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out zone))
            {
                device = protocol.PairedDevices.Select(p => p.Device).OfType<ClimateSyncZoneDevice>()
                                 .FirstOrDefault(d => d.ZoneNumber == zone);
                if (device == null) return "zone " + zone + " is not paired";
            }
            if (device == null) return Usage;

            switch (words[0])
            {
                case "show":
                    return string.Join(Environment.NewLine, device.Properties.Select(Describe));
                // The when guards check each command's word count, so a known command with the
                // wrong count drops to default and prints the usage text.
                case "set" when words.Length == 4:
                    return Set(device, words[2], words[3]);
                case "cmd" when words.Length == 3:
                    return Describe(device.RunCommand(words[2]));
                case "zattr" when words.Length == 4:
                    bool tick;
                    // A value that bool.TryParse accepts, such as "true" or "False", goes to the
                    // boolean overload, and anything else goes to the text overload.
                    if (bool.TryParse(words[3], out tick)) device.SetUserAttribute(words[2], tick);
                    else device.SetUserAttribute(words[2], words[3]);
                    return "ok";
                case "op" when words.Length >= 3:
                    return Operate(device, words[2], words.Length == 4 ? words[3] : null);
                case "ui":
                    return device.LoadUiDefinition(uiFolder) ?? "no UI definition";
                default:
                    return Usage;
            }
        }

        /// <summary>A property write as the panel makes it, typed as the property's definition says.</summary>
        private static string Set(ClimateSyncZoneDevice device, string key, string text)
        {
            // Keys match exactly and case-sensitively, and the definition's type decides how the
            // text is parsed before the write.
            APropertyValue property = device.Properties.FirstOrDefault(p => p.Definition.Key == key);
            if (property == null) return "no property " + key;
            try
            {
                switch (property.Definition.Type)
                {
                    case DevicePropertyType.Int32:
                        return Describe(device.WriteProperty(key, int.Parse(text, CultureInfo.InvariantCulture)));
                    case DevicePropertyType.Double:
                        return Describe(device.WriteProperty(key, double.Parse(text, CultureInfo.InvariantCulture)));
                    case DevicePropertyType.Boolean:
                        return Describe(device.WriteProperty(key, bool.Parse(text)));
                    default:
                        return Describe(device.WriteProperty(key, text));
                }
            }
            catch (FormatException)
            {
                // A parse failure is answered with the expected type: "set 1 x warm" on a Double
                // property x prints "x takes a value of type Double".
                return key + " takes a value of type " + property.Definition.Type;
            }
        }

        /// <summary>Runs one of the zone's programmable operations by its method name.</summary>
        private static string Operate(ClimateSyncZoneDevice device, string name, string value)
        {
            // Only public methods marked with ProgrammableOperationAttribute may run, so other
            // public methods on the device cannot be called this way.
            MethodInfo method = device.GetType().GetMethod(name);
            if (method == null || method.GetCustomAttribute<ProgrammableOperationAttribute>() == null)
                return "no operation " + name;
            ParameterInfo[] parameters = method.GetParameters();
            // The value count must equal the parameter count, so a one-parameter method called
            // without a value gives 1 > 0 and prints "name takes 1 value(s)".
            if (parameters.Length > (value == null ? 0 : 1) || (value != null && parameters.Length == 0))
                return name + " takes " + parameters.Length + " value(s)";
            // Convert.ChangeType turns the text into each parameter's type with the invariant
            // culture, so "21.5" becomes 21.5 for a double; a parameterless method gets an empty
            // argument array.
            method.Invoke(device, parameters.Select(p => Convert.ChangeType(value, p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
            return "ok";
        }

        private static string Describe(APropertyValue property)
        {
            // The committed value is formatted with the invariant culture, so a double prints with
            // a dot.
            string text = property.Definition.Key + " = " + Convert.ToString(property.CommittedValue, CultureInfo.InvariantCulture);
            // Only properties that define available values get the bracketed list of choices.
            if (property.Definition.AvailableValues == null) return text;
            return text + "  [" + string.Join(", ", property.Definition.AvailableValues.Select(v => v.Value)) + "]";
        }

        private static string Describe(IOperationResult result)
        {
            // Any code other than Success prints the result's message, which may be empty.
            return result.Code == OperationResultCode.Success ? "Success" : "Error: " + result.Message;
        }
    }
}
