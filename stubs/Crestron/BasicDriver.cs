/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): the protocol base a driver builds
 * on. It joins a transport: received text goes through ValidateResponse to
 * ChooseDeconstructMethod, connection changes call ConnectionChangedEvent, and SendCommand writes
 * a command set's text.
 */
using System;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common.BasicDriver
{
    /// <summary>Received text that ValidateResponse has looked at.</summary>
    public class ValidatedRxData
    {
        /// <summary>Whether the text is ready to be handled, and the text.</summary>
        public ValidatedRxData(bool ready, string data)
        {
            Ready = ready;
            Data = data;
        }

        public bool Ready { get; private set; }
        public string Data { get; private set; }
    }

    /// <summary>One command to write to the device.</summary>
    public class CommandSet
    {
        /// <summary>A named command whose <paramref name="command"/> text is written as it is.</summary>
        public CommandSet(string name, string command, CommonCommandGroupType group, Action callback, bool isUserCommand,
                          CommandPriority priority, StandardCommandsEnum standardCommand)
        {
            Command = command;
        }

        /// <summary>The text written to the transport.</summary>
        public string Command { get; private set; }
    }

    /// <summary>The protocol half of a driver, joined to its transport.</summary>
    public abstract class ADriverProtocol : IDisposable
    {
        private readonly ISerialTransport _transport;

        protected ADriverProtocol(ISerialTransport transport, byte id)
        {
            _transport = transport;
            _transport.DataReceived += OnDataReceived;
            _transport.ConnectionChanged += ConnectionChangedEvent;
        }

        /// <summary>Decides whether received text is ready to be handled; nothing is handled without it.</summary>
        public Func<string, CommonCommandGroupType, ValidatedRxData> ValidateResponse { get; set; }

        /// <summary>Whether each command waits for an answer before the next; the stand-in never waits.</summary>
        public bool WaitForResponse { get; set; }

        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }

        /// <summary>Writes a line to the log while logging is on.</summary>
        protected void Log(string message)
        {
            DriverLog.Write(EnableLogging, CustomLogger, message);
        }

        /// <summary>Handles received text that ValidateResponse passed.</summary>
        protected virtual void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }

        /// <summary>Called when the transport comes up or goes down.</summary>
        protected virtual void ConnectionChangedEvent(bool connection)
        {
        }

        /// <summary>A text user attribute the host sets.</summary>
        public virtual void SetUserAttribute(string attributeId, string attributeValue)
        {
        }

        /// <summary>A tick-box user attribute the host sets.</summary>
        public virtual void SetUserAttribute(string attributeId, bool attributeValue)
        {
        }

        /// <summary>Writes the command's text to the transport.</summary>
        protected void SendCommand(CommandSet command)
        {
            _transport.Send(command.Command);
        }

        /// <summary>Leaves the transport.</summary>
        public virtual void Dispose()
        {
            _transport.DataReceived -= OnDataReceived;
            _transport.ConnectionChanged -= ConnectionChangedEvent;
        }

        private void OnDataReceived(string text)
        {
            var validate = ValidateResponse;
            if (validate == null) return;
            ValidatedRxData data = validate(text, default(CommonCommandGroupType));
            if (data != null && data.Ready) ChooseDeconstructMethod(data);
        }
    }
}
