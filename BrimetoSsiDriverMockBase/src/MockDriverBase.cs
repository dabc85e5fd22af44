using Brimeto.Ssi.DriverCommon;

namespace Brimeto.Ssi.Driver.MockBase
{
    /// <summary>
    /// Base of the mock drivers; a derived driver names its information and creates its mock sensor.
    /// </summary>
    public abstract class MockDriverBase : DriverBase
    {
        /// <summary>
        /// Initializes the driver with the license of the application that creates it.
        /// </summary>
        /// <param name="license">The application license.</param>
        protected MockDriverBase(IApplicationLicense license)
            : base(license)
        {
        }
    }
}
