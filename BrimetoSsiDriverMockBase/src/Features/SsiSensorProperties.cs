using System.Collections.Generic;
using Brimeto.Ssi.DriverCommon.Interfaces.SensorProperties;
using Brimeto.Ssi.Interfaces.SensorProperties;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
	/// <summary>
	/// Represents sensor properties.
	/// </summary>
	public class SsiSensorProperties : SsiSensorPropertiesBase
	{
		private readonly MockSensorBase _sensor;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Brimeto.Ssi.Driver.MockBase.Features.SsiSensorProperties"></see> class.
		/// </summary>
		/// <param name="sensor">Specifies the mock sensor.</param>
		public SsiSensorProperties(MockSensorBase sensor)
		{
			_sensor = sensor;
		}

		/// <summary>
		/// Gets a collection of supported sensor properties.
		/// </summary>
		protected override IEnumerable<ISensorProperty> Properties
		{
			get
			{
				yield return new SensorNameProperty
				{
					Value = "Mock"
				};
				yield return new SensorModelProperty
				{
					Value = "001"
				};
				yield return new SensorSerialNumberProperty
				{
					Value = "0815"
				};
				yield return new SensorFirmwareProperty
				{
					Value = "4711"
				};

				// The error check runs only after the last property is yielded, so a caller sees
				// all four properties before any configured error is raised, and one that stops
				// enumerating early never triggers it.
				_sensor.ThrowSensorErrors(true);
			}
		}
	}
}
