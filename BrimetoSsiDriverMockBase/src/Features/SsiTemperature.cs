using System;
using Brimeto.Ssi.DriverCommon.Interfaces;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
	/// <summary>
	/// Provides the temperature.
	/// </summary>
	public class SsiTemperature : SsiTemperatureBase
	{
		private readonly MockSensorBase _sensor;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Brimeto.Ssi.Driver.MockBase.Features.SsiTemperature"></see> class.
		/// </summary>
		/// <param name="sensor">Specifies the mock sensor.</param>
		public SsiTemperature(MockSensorBase sensor)
		{
			_sensor = sensor;
		}
		
		/// <summary>
		/// The current device temperature.
		/// </summary>
		/// <returns>The device temperature in degree celsius.</returns>
		public override double GetTemperature()
		{
			_sensor.ThrowSensorErrors(true);
			// A new generator per call is seeded from the clock, so calls made very close together
			// can return the same value.
			Random random = new Random();
			// NextDouble is in [0, 1), so the result is in [19, 21); for example 0.75 gives 20.5.
			return (random.NextDouble() - 0.5) * 2.0 + 20.0;
		}
	}
}
