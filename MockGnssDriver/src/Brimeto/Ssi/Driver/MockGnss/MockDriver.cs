using Brimeto.Ssi;
using MockGnssDriver;
using Brimeto.Ssi.Driver.MockBase;
namespace Brimeto.Ssi.Driver.MockGnss
{
    /// <summary>
    /// Mock gnss "hardware" driver
    /// </summary>
    [SensorDriverAttribute(typeof(DriverInformation))]
    public class MockDriver : MockDriverBase
    {
        #region creation
        /// <summary>
        /// constructor - not intended to be called by user code
        /// </summary>
        private MockDriver(IApplicationLicense license) : base(license)
        {

        }
        #endregion

        #region MockDriverBase
        /// <summary>
        /// Each call builds a new DriverInformation, so the identity reported always matches the
        /// type named in the driver attribute.
        /// </summary>
        protected override IDriverInformation CreateDriverInformation()
        {
            return new DriverInformation();
        }
        protected override ISensor CreateSensorInternal()
        {
            // Every created sensor gets its own MockSimulator, so sensors from one driver never
            // share simulated state.
            return new MockSensor(this, new MockSimulator());
        }
        #endregion
    }
}
