/*
 * Adapts a sensor's positioning events to the positioning base class. The constructor subscribes
 * to NewPositioningObservations on the sensor's e member and to the sensor's
 * ConnectionStateChanged, and observations are passed on only while the streaming state is On.
 * StartPositioning sets the state Off, calls StartPositioning on e, then sets On, so observations
 * that arrive before that call returns are dropped. A connection entering Closing sets the
 * streaming state to Closing, which also stops forwarding.
 */
namespace AndroidGpsInformation
{
    using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
    using Brimeto.Ssi.Interfaces;
    using Brimeto.Ssi.Interfaces.Gnss.Positioning;
    using System;
    using System.Collections.Generic;

    internal class SensorPositioning : SsiPositioningBase
    {
        private readonly Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Sensor sensor;

        public SensorPositioning(Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Sensor sensor) : base(sensor)
        {
            this.sensor = sensor;
            this.sensor.e.NewPositioningObservations += new EventHandler<PositioningObservationEventArgs>(this.HandleNewPositioningObservations);
            this.sensor.ConnectionStateChanged += new EventHandler<Brimeto.Ssi.Connection.ConnectionStateChangedEventArgs>(this.HandleConnectionStateChanged);
        }

        public override IEnumerable<PositioningParameterType> ListSupportedPositioningParameterTypes()
        {
            // An empty sequence: no positioning parameter types are advertised.
            yield break;
        }

        public override IPositioningParameter CreatePositioningParameter(PositioningParameterType positioningParameterType)
        {
            if (!IsSupported(positioningParameterType))
            {
                throw new ArgumentException("Given positioning parameter type is not supported.", "positioning parameter type");
            }
            // Reached only when IsSupported accepts the type; no parameter object is ever built,
            // so the caller receives null.
            return null;
        }

        private void HandleConnectionStateChanged(object sender, Brimeto.Ssi.Connection.ConnectionStateChangedEventArgs e)
        {
            if (e.ConnectionState == Brimeto.Ssi.Connection.ConnectionState.Closing)
            {
                base.CurrentStreamingState = StreamingState.Closing;
            }
        }

        private void HandleNewPositioningObservations(object sender, PositioningObservationEventArgs e)
        {
            if (base.CurrentStreamingState == StreamingState.On)
            {
                OnNewPositioningObservations(sender, e);
            }
        }

        public override void StartPositioning(PositioningSettings settings)
        {
            // The settings must be non-null, but nothing else in them is read here.
            if (settings == null)
            {
                throw new ArgumentNullException("Settings");
            }
            base.CurrentStreamingState = StreamingState.Off;
            this.sensor.e.StartPositioning();
            base.CurrentStreamingState = StreamingState.On;
        }
    }
}
