using Android.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidGpsInformation;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.DriverCommon;
using Brimeto.Ssi.DriverCommon.Connection;
using Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Features;

namespace Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android
{
    /// <summary>
    /// <strong>SSI</strong> sensor.
    /// </summary>
    /// <remarks>
    /// Native implementation of a sensor which communicate via GNSS provider.<br/>
    /// </remarks>
    public class Sensor : SensorBase
    {
        Context _context;

        private readonly Logger _logger;
        protected override Logger Logger { get => _logger; }

        private SensorImplementation _implementation;
        internal SensorImplementation e
        {
            get => _implementation;

            set => _implementation = value;
        }

        public Sensor(Driver driver, SensorImplementation implementation)
        {
            Driver = driver;
            _logger = null;
            e = implementation;
        }

        /// <summary>
        /// Gets the ssi interfaces.
        /// </summary>
        /// <returns>
        /// ssi interfaces
        /// </returns>
        public override T GetInterface<T>()
        {
            // Returns the first interface assignable to T, or default(T) when the connected sensor
            // offers none of that type.
            if (!IsSensorConnected)
                throw new NotConnectedException();

            return (from interf in _interfaces where interf is T select interf).Cast<T>().FirstOrDefault();
        }

        /// <summary>
        /// List supported interface types of the driver.
        /// </summary>
        /// <returns>list of supported interface types</returns>
        public override IEnumerable<InterfaceType> ListSupportedInterfaceTypes()
        {
            // This reflects the current interface array, so it is empty before a connection and
            // after disconnecting.
            return _interfaces.Select(interf => interf.InterfaceType);
        }

        /// <summary>
        /// Starts as an empty array rather than null, so the LINQ queries over it work before any
        /// connection.
        /// </summary>
        private ISsiInterface[] _interfaces = new ISsiInterface[0];

        protected override void OnConnected()
        {
            base.OnConnected();
            // ToArray runs the iterator once, so each connection gets one positioning and one
            // satellite instance instead of new objects on every enumeration.
            _interfaces = CreateInterfaces().ToArray();
        }

        protected override void OnDisconnecting()
        {
            base.OnDisconnecting();
            // Interfaces are dropped as soon as disconnecting starts, so they are no longer
            // listed.
            _interfaces = new ISsiInterface[0];
        }

        /// <summary>
        /// Creates the interfaces.
        /// </summary>
        /// <returns>
        /// A list of ssi interfaces
        /// </returns>
        protected IEnumerable<ISsiInterface> CreateInterfaces()
        {
            yield return new SensorPositioning(this);
            yield return new SsiSatellites(this);
        }

        /// <summary>
        /// Checks if the sensor is connected.
        /// </summary>
        /// <returns> current connection state of the sensor </returns>
        public bool IsSensorConnected
        {
            get
            {
                // Connecting and Disconnecting both count as not connected.
                return ConnectionState == ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Creates android connection parameter android service settings.
        /// </summary>
        /// <param name="connectionParameterType"> connection parameter type </param>
        /// <returns> connection parameter settings </returns>
        public override IConnectionParameter CreateConnectionParameter(ConnectionParameterType connectionParameterType)
        {
            // AndroidServiceSettings is the only parameter type this sensor can create; every
            // other type throws.
            if (connectionParameterType == ConnectionParameterType.AndroidServiceSettings)
            {
                return new ConnectionParameterAndroidServiceSettings();
            }
            throw new ArgumentException("Unsupported connection parameter type.", nameof(connectionParameterType));
        }

        /// <summary>
        /// List supported connection types of the driver
        /// </summary>
        /// <returns>list of supported connection types</returns>
        public override IEnumerable<ConnectionType> ListSupportedConnectionTypes()
        {
            return new ConnectionType[] { ConnectionType.AndroidService0 };
        }

        /// <summary>
        /// List supported disconnect modes.
        /// </summary>
        /// <returns>list of supported disconnect modes</returns>
        public override IEnumerable<DisconnectMode> ListSupportedDisconnectModes()
        {
            // Only the default mode is offered; the Disconnect overload that takes a mode ignores
            // its argument.
            return new DisconnectMode[] { default(DisconnectMode) };
        }

        /// <summary>
        /// Gets the supported connection parameter types for android.
        /// </summary>
        /// <param name="connectionType">Type of the connection.</param>
        /// <returns>
        /// A list of supported connection parameter types
        /// </returns>
        /// <exception cref="System.ArgumentException"></exception>
        public override IEnumerable<ConnectionParameterType> ListSupportedConnectionParameterTypes(ConnectionType connectionType)
        {
            // This is an iterator, so the ArgumentException for an unsupported connection type is
            // raised only when the result is enumerated, not when the method is called.
            if (connectionType == ConnectionType.AndroidService0)
            {
                yield return ConnectionParameterType.AndroidServiceSettings;
                yield break;
            }

            throw new ArgumentException("Unsupported connection type.", nameof(connectionType));
        }

        /// <summary>
        /// Synchronous connect method.
        /// </summary>
        /// <param name="connectionSettings">The connection settings.</param>
        /// <exception cref="System.ArgumentNullException">Connection settings.</exception>
        /// <exception cref="Brimeto.Ssi.Connection.AlreadyConnectedException">Already connected.</exception>
        /// <exception cref="System.ArgumentException">Unsupported connection setting type.;connectionSettings</exception>
        public override void Connect(ConnectionSettings connectionSettings)
        {
            _interfaces = new ISsiInterface[0];

            if (connectionSettings == null)
            {
                throw new ArgumentNullException("Connection settings.");
            }

            if (ConnectionState == ConnectionState.Connected)
            {
                throw new AlreadyConnectedException("Already connected.");
            }

            // Any other state, such as Connecting or Disconnecting, makes the call return silently
            // without connecting or throwing.
            if (ConnectionState != ConnectionState.Disconnected)
            {
                return;
            }

            if (!connectionSettings.ConnectionParameters.Any())
            {
                throw new ArgumentException("Missing connection parameters.", nameof(connectionSettings));
            }

            var connectionParameterAndroidServiceSettings = connectionSettings.ConnectionParameters.OfType<IConnectionParameterAndroidServiceSettings>().ToArray();
            if (!connectionParameterAndroidServiceSettings.Any())
            {
                throw new ArgumentException("Unsupported connection parameters.", nameof(connectionSettings));
            }

            // Only the first Android service settings parameter is used, and its Context must be
            // an Android Context or the cast throws InvalidCastException.
            _context = (Context)connectionParameterAndroidServiceSettings[0].Context;
            if (_context == null)
            {
                throw new ArgumentException("Application context missing", nameof(connectionSettings));
            }

            // Connecting is set only once the settings are checked, so a rejected call leaves the
            // sensor Disconnected and free to connect later.
            ConnectionState = ConnectionState.Connecting;
            try
            {
                _implementation.Connect(_context);
            }
            catch
            {
                // Reverting to Disconnected lets a later Connect pass the state guard above, and
                // the bare throw keeps the original exception and stack trace.
                ConnectionState = ConnectionState.Disconnected;
                throw;
            }

            // Settings are stored only after the implementation has connected successfully.
            ConnectionSettings = connectionSettings;
            ConnectionState = ConnectionState.Connected;
        }

        /// <summary>
        /// Cancels an ongoing connection process while using synchronous <see cref="Connect(ConnectionSettings)"/> method.
        /// </summary>
        /// <exception cref="System.NotSupportedException">Cancellation is not supported.</exception>
        public override void CancelConnect()
        {
            throw new NotSupportedException("Cancellation is not supported!");
        }

        /// <summary>
        /// Disconnects the android sensor.
        /// </summary>
        /// <param name="disconnectMode">Not supported. Always use default(DisconnectMode).</param>
        public override void Disconnect(DisconnectMode disconnectMode) => Disconnect();

        /// <summary>
        /// Synchronous disconnect of android sensor.
        /// </summary>
        public override void Disconnect()
        {
            ConnectionState = ConnectionState.Disconnecting;

            try
            {
                _implementation.Disconnect();
                ConnectionState = ConnectionState.Disconnected;
            }
            catch(InvalidOperationException)
            {
                ConnectionState = ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Attempts to internal cleanup object resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }

        public Driver Driver
        {
            private set => base.Driver = value;
            // The as cast yields null if the base Driver is not of this Driver type.
            get => base.Driver as Driver;
        }

        /// <inheritdoc/>
        ~Sensor()
        {
            Dispose(false);
        }
    }
}
