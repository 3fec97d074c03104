/*
 * Stand-in for Crestron Home's driver SDK (not the real SDK): the transport a driver protocol
 * talks through, and a real TCP client transport. Starting the client connects on a background
 * thread, hands on each chunk of received text as it arrives and reports connected and
 * disconnected; with auto-reconnect it tries again every few seconds until stopped.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.Transports
{
    /// <summary>A link to a device that carries text both ways.</summary>
    public interface ISerialTransport
    {
        /// <summary>Each chunk of text as it arrives.</summary>
        event Action<string> DataReceived;

        /// <summary>True when the link comes up, false when it goes down.</summary>
        event Action<bool> ConnectionChanged;

        /// <summary>Opens the link.</summary>
        void Start();

        /// <summary>Closes the link.</summary>
        void Stop();

        /// <summary>Writes the text to the device.</summary>
        void Send(string text);
    }

    /// <summary>A TCP client link.</summary>
    public class TcpTransport : ISerialTransport
    {
        private const int ReconnectDelayMs = 3000;

        private readonly object _lock = new object();
        private string _host;
        private int _port;
        private TcpClient _client;
        /// <summary>Raised by every Start and Stop, so a worker from an earlier start gives up.</summary>
        private int _generation;

        public event Action<string> DataReceived;
        public event Action<bool> ConnectionChanged;

        /// <summary>Try again every few seconds after a failed or lost connection.</summary>
        public bool EnableAutoReconnect { get; set; }

        public bool EnableLogging { get; set; }
        public Action<string> CustomLogger { get; set; }

        /// <summary>Log each received chunk.</summary>
        public bool EnableRxDebug { get; set; }

        /// <summary>Log each sent text.</summary>
        public bool EnableTxDebug { get; set; }

        /// <summary>Connect to an IP address.</summary>
        public void Initialize(IPAddress address, int port)
        {
            Initialize(address.ToString(), port);
        }

        /// <summary>Connect to a host name or address.</summary>
        public void Initialize(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public void Start()
        {
            int generation;
            lock (_lock) generation = ++_generation;
            new Thread(() => Run(generation)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            TcpClient client;
            lock (_lock)
            {
                _generation++;
                client = _client;
            }
            if (client != null) client.Close();
        }

        public void Send(string text)
        {
            TcpClient client;
            lock (_lock) client = _client;
            if (client == null) return;
            if (EnableTxDebug) Log("TX: " + text.TrimEnd());
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            try
            {
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Log("TcpTransport: send failed - " + ex.Message);
            }
        }

        private bool IsCurrent(int generation)
        {
            lock (_lock) return generation == _generation;
        }

        private void Run(int generation)
        {
            while (IsCurrent(generation))
            {
                var client = new TcpClient();
                bool connected = false;
                try
                {
                    client.Connect(_host, _port);
                    lock (_lock)
                    {
                        if (generation != _generation) break;
                        _client = client;
                    }
                    connected = true;
                    Log("TcpTransport: connected to " + _host + ":" + _port);
                    ConnectionChanged?.Invoke(true);
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[4096];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        string text = Encoding.Latin1.GetString(buffer, 0, count);
                        if (EnableRxDebug) Log("RX: " + text.TrimEnd());
                        DataReceived?.Invoke(text);
                    }
                }
                catch (Exception ex)
                {
                    Log("TcpTransport: " + _host + ":" + _port + " - " + ex.Message);
                }
                finally
                {
                    lock (_lock) if (_client == client) _client = null;
                    client.Close();
                }
                if (connected) ConnectionChanged?.Invoke(false);
                if (!EnableAutoReconnect) break;
                Thread.Sleep(ReconnectDelayMs);
            }
        }

        private void Log(string message)
        {
            DriverLog.Write(EnableLogging, CustomLogger, message);
        }
    }
}
