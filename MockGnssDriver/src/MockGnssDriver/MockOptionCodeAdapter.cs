/*
 * Validates an option code and forwards it to the simulator. Null and empty strings are rejected
 * with argument exceptions before the sensor error check, and only then does ApplyOptionCode run.
 */
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss;
using Brimeto.Ssi.Driver.MockGnss;

namespace MockGnssDriver
{
    internal class MockOptionCodeAdapter : SsiOptionCodeBase
    {
        private readonly MockSensor _sensor;
        public MockOptionCodeAdapter(MockSensor sensor)
        {
            this._sensor = sensor;
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.ISsiOptionCode.InstallOptionCode" />
        public override void InstallOptionCode(string code)
        {
            if (code == null)
            {
                throw new System.ArgumentNullException("Code");
            }

            // Only the exact empty string is rejected; whitespace-only codes pass through to the
            // simulator.
            if (code == string.Empty)
            {
                throw new System.ArgumentException("Parameter must not be an empty string.", "Code");
            }

            this._sensor.ThrowSensorErrors();
            this._sensor.Simulator.ApplyOptionCode(code);
        }
    }
}
