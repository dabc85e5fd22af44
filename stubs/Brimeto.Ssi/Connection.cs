// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): connection states, settings
// and parameters (Brimeto.Ssi.Connection, Brimeto.Ssi.DriverCommon.Connection).
using System;
using System.Collections.Generic;

namespace Brimeto.Ssi.Connection
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Closing,
        ConnectionEstablished,
        Streaming,
        SensorConnectionError
    }

    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ISensor sensor, ConnectionState connectionState)
        {
            Sensor = sensor;
            ConnectionState = connectionState;
        }

        /// <summary>
        /// The sensor whose state changed; null when a communicator reports.
        /// </summary>
        public ISensor Sensor { get; private set; }
        public ConnectionState ConnectionState { get; private set; }
    }

    public class AlreadyConnectedException : Exception
    {
        public AlreadyConnectedException(string message) : base(message)
        {
        }
    }

    public class NotConnectedException : Exception
    {
        public NotConnectedException() : base("The sensor is not connected.")
        {
        }
    }

    public enum ConnectionType
    {
        AndroidService0,
        Communicator
    }

    public enum ConnectionParameterType
    {
        AndroidServiceSettings
    }

    public enum DisconnectMode
    {
    }

    public interface IConnectionParameter
    {
    }

    public interface IConnectionParameterAndroidServiceSettings : IConnectionParameter
    {
        /// <summary>
        /// The Android Context (typed object here, so the SDK needs no Android reference).
        /// </summary>
        object Context { get; }
    }

    public class ConnectionSettings
    {
        public IEnumerable<IConnectionParameter> ConnectionParameters { get; set; } = new IConnectionParameter[0];
    }

    /// <summary>
    /// A byte transport (e.g. Bluetooth) that a driver talks to its receiver through.
    /// </summary>
    public interface ICommunicator
    {
        EventHandler<MessageReceivedArgs> MessageReceived { get; set; }
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        ConnectionState ConnectionState { get; }
        bool Connect();
        bool Disconnect();
        bool CancelConnect();
        void PushMessage(byte[] message);
    }

    public class MessageReceivedArgs : EventArgs
    {
        public MessageReceivedArgs(byte[] buffer, int length)
        {
            Buffer = buffer;
            Length = length;
        }

        public byte[] Buffer { get; private set; }
        public int Length { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Connection
{
    using Brimeto.Ssi.Connection;

    public class ConnectionParameterAndroidServiceSettings : IConnectionParameterAndroidServiceSettings
    {
        public object Context { get; set; }
    }

    /// <summary>
    /// Connection through a byte transport the application opened (e.g. a Bluetooth socket).
    /// </summary>
    public class ConnectionParameterCommunicator : IConnectionParameter
    {
        public ICommunicator Communicator { get; set; }
    }
}
