// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): the driver and sensor base
// classes (Brimeto.Ssi.DriverCommon) and the namespaces the drivers import but take nothing from.
using System;
using System.Collections.Generic;
using Brimeto.Ssi.Connection;

namespace Brimeto.Ssi.DriverCommon
{
    /// <summary>
    /// Logger handed to the SDK by a sensor.
    /// </summary>
    public class Logger
    {
    }

    /// <summary>
    /// A driver: created by the driver management through its (private) constructor, it creates
    /// its sensors.
    /// </summary>
    public abstract class DriverBase
    {
        protected DriverBase(IApplicationLicense license)
        {
        }

        public ISensor CreateSensor()
        {
            return CreateSensorInternal();
        }

        protected abstract IDriverInformation CreateDriverInformation();

        protected abstract ISensor CreateSensorInternal();
    }

    /// <summary>
    /// A sensor. Setting <see cref="ConnectionState"/> calls <see cref="OnConnected"/> on the change
    /// to Connected and <see cref="OnDisconnecting"/> on the change to Disconnecting, then raises
    /// <see cref="ConnectionStateChanged"/>.
    /// </summary>
    public abstract class SensorBase : ISensor
    {
        private ConnectionState _connectionState = ConnectionState.Disconnected;

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public ConnectionState ConnectionState
        {
            get { return _connectionState; }
            protected set
            {
                if (_connectionState == value)
                {
                    return;
                }

                _connectionState = value;
                if (value == ConnectionState.Connected)
                {
                    OnConnected();
                }
                else if (value == ConnectionState.Disconnecting)
                {
                    OnDisconnecting();
                }

                EventHandler<ConnectionStateChangedEventArgs> handler = ConnectionStateChanged;
                if (handler != null)
                {
                    handler(this, new ConnectionStateChangedEventArgs(this, value));
                }
            }
        }

        public ConnectionSettings ConnectionSettings { get; protected set; }

        public DriverBase Driver { get; protected set; }

        protected abstract Logger Logger { get; }

        public abstract T GetInterface<T>();

        public abstract IEnumerable<InterfaceType> ListSupportedInterfaceTypes();

        public abstract IConnectionParameter CreateConnectionParameter(ConnectionParameterType connectionParameterType);

        public abstract IEnumerable<ConnectionType> ListSupportedConnectionTypes();

        public abstract IEnumerable<DisconnectMode> ListSupportedDisconnectModes();

        public abstract IEnumerable<ConnectionParameterType> ListSupportedConnectionParameterTypes(ConnectionType connectionType);

        public abstract void Connect(ConnectionSettings connectionSettings);

        public abstract void CancelConnect();

        public abstract void Disconnect(DisconnectMode disconnectMode);

        public abstract void Disconnect();

        protected virtual void OnConnected()
        {
        }

        protected virtual void OnDisconnecting()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

// Namespaces the drivers import (a using needs them to exist); nothing is taken from them.
namespace Brimeto.Ssi.DriverCommon.Interfaces.Android
{
    internal static class NamespaceMarker
    {
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gps
{
    internal static class NamespaceMarker
    {
    }
}

namespace Brimeto.Ssi.DriverCommon.Core.DialogElements
{
    internal static class NamespaceMarker
    {
    }
}

namespace Brimeto.Ssi.DriverCommon.Core.listener
{
    internal static class NamespaceMarker
    {
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.listener
{
    internal static class NamespaceMarker
    {
    }
}
