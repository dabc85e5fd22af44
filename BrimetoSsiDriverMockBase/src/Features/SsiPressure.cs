using System;
using Brimeto.Ssi.DriverCommon.Interfaces;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
    /// <summary>
    /// Mock-implementation of the SSI Pressure.
    /// </summary>
    public class SsiPressure : SsiPressureBase
    {
        private readonly MockSensorBase _sensor;
        /// <summary>
        /// Creates a mock pressure object.
        /// </summary>
        /// <param name="sensor">Sensor to attach to.</param>
        public SsiPressure(MockSensorBase sensor)
        {
            _sensor = sensor;
        }

        /// <inheritdoc/>
        public override double GetPressure()
        {
            // Sensor errors are raised before a reading is produced.
            _sensor.ThrowSensorErrors(true);

            // ~1000 [hPa] error range
            return (new Random().NextDouble() - 0.5) * 100 + 1000;
        }
    }
}
