/*
 * Mock RTX quick-start session over a MockSensor. It listens to the sensor's simulator and keeps
 * the latest coordinate observation as _referencePosition. Each public call first raises any
 * pending sensor error; the init and complete calls then throw NotSupportedModeException unless
 * the state is Initialized.
 */
using System;
using Brimeto.Ssi;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.RtxQuickStart;

namespace MockGnssDriver
{
    /// <summary>
    /// Test implementation of the beta version of <see cref="SsiRtxQuickStartBetaBase"/>.
    /// </summary>
    class RtxQuickStartSession : SsiRtxQuickStartBetaBase
    {
        private readonly MockSensor _sensor;
        private Coordinates _referencePosition;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="sensor">The implementing sensor</param>
        public RtxQuickStartSession(MockSensor sensor)
        {
            _sensor = sensor;
            // Start at the origin so the field is non-null before the first simulated coordinate
            // arrives.
            _referencePosition = new Coordinates(0,0,0);
            _sensor.Simulator.NewPositioningObservations += NewPOs;
        }

        private void NewPOs(object sender, PositioningObservationEventArgs e)
        {
            // Batches without a coordinate observation leave the previous reference position
            // unchanged.
            if (e.GetObservations().HasObservation<ICoordinateObservation>(ObservationType.Coordinate))
            {
                _referencePosition = e.GetObservations().GetObservation<ICoordinateObservation>(ObservationType.Coordinate)
                    .Coordinates;
            }
        }

        /// <inheritdoc/>
        public override void InitRtxReferencePosition(Coordinates coordinates)
        {
            if (coordinates == null)
            {
                // The null check runs before the sensor-error check, so a null argument gives
                // ArgumentNullException even when the sensor is faulted.
                throw new ArgumentNullException("Coordinates");
            }

            _sensor.ThrowSensorErrors();

            if (CurrentState != RtxInitializationState.Initialized)
            {
                throw new NotSupportedModeException(
                    "RTX reference position is not initializable");
            }
        }

        /// <inheritdoc/>
        public override void CompleteInitialization()
        {
            _sensor.ThrowSensorErrors();
            if (CurrentState != RtxInitializationState.Initialized)
            {
                throw new NotSupportedModeException(
                    "RTX reference position initialization is not completable.");
            }
        }

        /// <inheritdoc/>
        public override void CancelInitRtxReferencePosition()
        {
            // There is no state check here, so only sensor errors can make cancel throw.
            _sensor.ThrowSensorErrors();
        }
    }
}
