using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.DriverCommon;

namespace Brimeto.Ssi.Driver.MockBase
{
    /// <summary>
    /// Base of the mock sensors: a simulated instrument behind a mock connection that needs no
    /// connection parameters. The interfaces are created on every connect.
    /// </summary>
    public abstract class MockSensorBase : SensorBase
    {
        #region Fields

        private readonly MockSimulatorBase _simulator;

        /// <summary>
        /// Interfaces of the current connection; empty while not connected.
        /// </summary>
        private ISsiInterface[] _interfaces = new ISsiInterface[0];

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the sensor with its driver and the simulator it owns.
        /// </summary>
        /// <param name="driver">The driver that created the sensor.</param>
        /// <param name="simulator">The simulated instrument; disposed with the sensor.</param>
        protected MockSensorBase(MockDriverBase driver, MockSimulatorBase simulator)
        {
            Driver = driver;
            _simulator = simulator;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the simulated instrument.
        /// </summary>
        public MockSimulatorBase Simulator
        {
            get { return _simulator; }
        }

        /// <inheritdoc />
        protected override Logger Logger
        {
            get { return null; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Raises the errors of the sensor: it must be connected, and unless
        /// <paramref name="ignoreBusy"/> is set, this waits until the simulator is no longer busy.
        /// </summary>
        /// <param name="ignoreBusy">True for calls that may run while the instrument is busy.</param>
        /// <exception cref="NotConnectedException">If the sensor is not connected.</exception>
        /// <exception cref="InvalidOperationException">If the simulator stays busy too long.</exception>
        public void ThrowSensorErrors(bool ignoreBusy = false)
        {
            if (ConnectionState != ConnectionState.Connected)
            {
                throw new NotConnectedException();
            }

            if (!ignoreBusy)
            {
                _simulator.WaitOnNoLongerBusy();
            }
        }

        /// <inheritdoc />
        public override T GetInterface<T>()
        {
            if (ConnectionState != ConnectionState.Connected)
            {
                throw new NotConnectedException();
            }

            return _interfaces.OfType<T>().FirstOrDefault();
        }

        /// <inheritdoc />
        public override IEnumerable<InterfaceType> ListSupportedInterfaceTypes()
        {
            return _interfaces.Select(i => i.InterfaceType);
        }

        /// <summary>
        /// The mock connection takes no parameters, so every type is rejected.
        /// </summary>
        public override IConnectionParameter CreateConnectionParameter(ConnectionParameterType connectionParameterType)
        {
            throw new ArgumentException("The mock sensor takes no connection parameters.", nameof(connectionParameterType));
        }

        /// <summary>
        /// The mock connection uses no transport, so no connection type is listed.
        /// </summary>
        public override IEnumerable<ConnectionType> ListSupportedConnectionTypes()
        {
            return Enumerable.Empty<ConnectionType>();
        }

        /// <inheritdoc />
        public override IEnumerable<DisconnectMode> ListSupportedDisconnectModes()
        {
            return new DisconnectMode[] { default(DisconnectMode) };
        }

        /// <inheritdoc />
        public override IEnumerable<ConnectionParameterType> ListSupportedConnectionParameterTypes(ConnectionType connectionType)
        {
            return Enumerable.Empty<ConnectionParameterType>();
        }

        /// <summary>
        /// Connects at once; the interfaces are created when the state becomes Connected.
        /// </summary>
        /// <exception cref="ArgumentNullException">If the settings are null.</exception>
        /// <exception cref="AlreadyConnectedException">If the sensor is already connected.</exception>
        public override void Connect(ConnectionSettings connectionSettings)
        {
            if (connectionSettings == null)
            {
                throw new ArgumentNullException(nameof(connectionSettings));
            }

            if (ConnectionState == ConnectionState.Connected)
            {
                throw new AlreadyConnectedException("Already connected.");
            }

            ConnectionState = ConnectionState.Connecting;
            ConnectionSettings = connectionSettings;
            ConnectionState = ConnectionState.Connected;
        }

        /// <summary>
        /// The connect returns at once, so there is nothing to cancel.
        /// </summary>
        public override void CancelConnect()
        {
        }

        /// <inheritdoc />
        public override void Disconnect(DisconnectMode disconnectMode)
        {
            Disconnect();
        }

        /// <inheritdoc />
        public override void Disconnect()
        {
            if (ConnectionState == ConnectionState.Disconnected)
            {
                return;
            }

            ConnectionState = ConnectionState.Disconnecting;
            ConnectionState = ConnectionState.Disconnected;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Creates the interfaces of the sensor, once per connection.
        /// </summary>
        protected abstract IEnumerable<ISsiInterface> CreateInterfaces();

        /// <inheritdoc />
        protected override void OnConnected()
        {
            base.OnConnected();
            _interfaces = CreateInterfaces().ToArray();
        }

        /// <inheritdoc />
        protected override void OnDisconnecting()
        {
            base.OnDisconnecting();
            _interfaces = new ISsiInterface[0];
        }

        /// <summary>
        /// Disconnects and disposes the simulator, which stops its timer thread.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disconnect();
                _simulator.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
