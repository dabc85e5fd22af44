/*
 * Simulates a tilt compensator whose enabled flag is held only in memory and starts out disabled.
 * Each member first asks the shared mock sensor to throw any pending sensor errors, so a failing
 * simulated sensor blocks both reading and changing the flag.
 */
using Brimeto.Ssi.DriverCommon.Interfaces.Tilt;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
    /// <summary>
    /// Mock Tilt Compensator.
    /// </summary>
    public class SsiTiltCompensator : SsiTiltCompensatorBase
    {
        private readonly MockSensorBase _sensor;
        private bool _isCompensatorEnabled;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sensor">The MockSensor instance.</param>
        public SsiTiltCompensator(MockSensorBase sensor)
        {
            _sensor = sensor;
            _isCompensatorEnabled = false;
        }

        /// <inheritdoc/>
        public override bool IsCompensatorEnabled
        {
            get
            {
                _sensor.ThrowSensorErrors();
                return _isCompensatorEnabled;
            }
        }

        /// <inheritdoc/>
        public override void EnableCompensator()
        {
            // The error check comes before the assignment, so a thrown sensor error leaves the
            // flag unchanged.
            _sensor.ThrowSensorErrors();
            _isCompensatorEnabled = true;
        }

        /// <inheritdoc/>
        public override void DisableCompensator()
        {
            _sensor.ThrowSensorErrors();
            _isCompensatorEnabled = false;
        }
    }
}
