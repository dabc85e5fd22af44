using Brimeto.Ssi.DriverCommon.Interfaces;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
    /// <summary>
    /// Mock-implementation of SSI Ppm Correction Parameter.
    /// </summary>
    public class SsiPpmCorrectionParameter : SsiPpmCorrectionParameterBase
    {
        private MockSensorBase _sensor;
        /// <summary>
        /// Initializes a mock PPM-correction paramters.
        /// </summary>
        /// <param name="sensor">sensor to report errors from.</param>
        public SsiPpmCorrectionParameter(MockSensorBase sensor)
        {
            _sensor = sensor;
        }

        /// <summary>
        /// Carrier wave-length in nanometers.
        /// </summary>
        public override double CarrierWaveLength
        {
            get
            {
                // Pending sensor errors are raised before the fixed value is returned, on every
                // read.
                _sensor.ThrowSensorErrors(true);
                // Fixed value; it never varies between calls.
                return 80.123;
            }
        }

        /// <summary>
        /// Refractive index of the air.
        /// </summary>
        public override double RefractiveIndex
        {
            get
            {
                // Like CarrierWaveLength, each read first raises any pending sensor errors.
                _sensor.ThrowSensorErrors(true);
                // Fixed value; it never varies between calls.
                return 270.1;
            }
        }
    }
}
