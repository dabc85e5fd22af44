/*
 * Binds the GPS metadata type to the shared driver base through the attribute, and overrides the
 * factory methods that supply metadata and sensors.
 */
using Brimeto.Ssi.DriverCommon;
using Brimeto.Ssi.DriverCommon.Interfaces.Android;
using Brimeto.Ssi.DriverCommon.Interfaces.Gps;

namespace Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android
{
	[SensorDriver(typeof(global::AndroidGpsInformation.AndroidGpsDriverInformation))]
	public class Driver : DriverBase
	{
		/// <summary>
		/// Private, so outside code cannot construct it directly; the license goes unchanged to the
		/// base.
		/// </summary>
		private Driver(IApplicationLicense license)
			: base(license)
		{
        }

		protected override IDriverInformation CreateDriverInformation()
		{
			return new global::AndroidGpsInformation.AndroidGpsDriverInformation();
		}

		protected override ISensor CreateSensorInternal()
		{
			// Each call builds a new sensor around a fresh implementation, passing this driver in.
			return new Sensor(this, new SensorImplementation());
		}
	}
}
