using System;
using System.Collections.Generic;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.Interfaces;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;

namespace MockGnssDriver
{
    /// \ingroup GNSS_Classes
    /// <summary>
    /// Implementation of the <see cref="ISsiPositioning" />.
    /// </summary>
    /// <seealso cref="Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning.SsiPositioningBase" />
    internal class MockPositioningProvider : SsiPositioningBase
    {
        private readonly MockSensor sensor;

        /// <summary>
        /// Initializes a new instance of the <see cref="MockPositioningProvider"/> class.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        public MockPositioningProvider( MockSensor sensor )
            : base( sensor )
        {

            this.sensor = sensor;
            // Both subscriptions are made in the constructor and never removed here, so they last
            // as long as the sensor holds this provider.
            this.sensor.Simulator.NewPositioningObservations += Simulator_NewPositioningObservations;
            sensor.ConnectionStateChanged += sensor_ConnectionStateChanged;
        }

        private void sensor_ConnectionStateChanged( object sender, ConnectionStateChangedEventArgs e )
        {
            if ( e.ConnectionState == ConnectionState.ConnectionEstablished )
            {
                // A newly established connection always begins with streaming stopped; positioning
                // must be started again before observations are forwarded.
                CurrentStreamingState = StreamingState.Stopped;
            }
        }

        private void Simulator_NewPositioningObservations( object sender, PositioningObservationEventArgs e )
        {
            // Observations raised while Stopped or Starting are dropped, so subscribers only see
            // data after StartPositioning has finished.
            if ( CurrentStreamingState == StreamingState.Streaming )
            {
                this.OnNewPositioningObservations( sender, e );
            }
        }

        /// <summary>
        /// Lists the supported positioning parameter types by the <see cref="StartPositioning"/> method.
        /// </summary>
        /// <returns>Enumerable list of the supported <see cref="PositioningParameterType"/>.</returns>
        public override IEnumerable<PositioningParameterType> ListSupportedPositioningParameterTypes()
        {
            yield return PositioningParameterType.Motion;
        }

        /// <summary>
        /// Creates a positioning parameter.
        /// </summary>
        /// <param name="positioningParameterType">Type of the positioning parameter.</param>
        /// <returns>
        /// A <see cref="IPositioningParameter" />.
        /// </returns>
        /// <exception cref="System.ArgumentException">Thrown if <paramref name="positioningParameterType"/> cannot be handled.</exception>
        public override IPositioningParameter CreatePositioningParameter( PositioningParameterType positioningParameterType )
        {
            // Unsupported types throw here, which is why the null return below is not expected to
            // be reached.
            if ( !IsSupported( positioningParameterType ) )
            {
                throw new ArgumentException( "Given positioning parameter type is not supported.", "positioning parameter type" );
            }

            if ( positioningParameterType == PositioningParameterType.Motion )
            {
                // The Motion parameter starts with a single allowed state, Static.
                return new PositioningParameterMotionState( new[] { MotionState.Static } );
            }

            //will never get here because of earlier check to IsSupported
            return null;
        }

        /// <summary>
        /// Starts the positioning.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="settings"/> is null.</exception>
        public override void StartPositioning( PositioningSettings settings )
        {
            if ( settings == null )
            {
                throw new ArgumentNullException( "Settings" );
            }

            // Sensor errors are raised before the streaming state changes, so a faulty sensor
            // leaves the state untouched.
            sensor.ThrowSensorErrors();

            // Starting is set before the simulator call, so a failure thrown from the simulator
            // leaves the state at Starting rather than Streaming, and observations stay blocked.
            this.CurrentStreamingState = StreamingState.Starting;
            this.sensor.Simulator.StartPositioning();
            // Streaming is set only after the simulator call returns; from then on the observation
            // handler forwards events.
            this.CurrentStreamingState = StreamingState.Streaming;
        }
    }
}
