/*
 * Exposes the mock sensor's simulator as an antenna configuration. GetAntenna builds an external
 * or internal antenna object from simulator getters. SetAntenna writes an antenna's ID, serial
 * number and height back into the simulator. Both methods call ThrowSensorErrors before touching
 * simulator state, so a simulated sensor error reaches the caller first. The external and internal
 * antennas are kept in separate simulator values: the external one stores type, serial number and
 * height, while the internal one only takes a new height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Antenna;
using Brimeto.Ssi.Driver.MockBase;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.Interfaces.Gnss.Antenna;

namespace MockGnssDriver
{
    internal class MockAntennaAdapter : Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Antenna.SsiAntennaBase
    {
        /// <summary>
        /// Sensor whose Simulator holds the antenna values and whose ThrowSensorErrors gates each
        /// get and set.
        /// </summary>
        private readonly MockSensor _sensor;
        public MockAntennaAdapter(MockSensor sensor)
        {
            this._sensor = sensor;
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.Antenna.ISsiAntennaConfiguration.GetAntenna"/>
        public override IAntenna GetAntenna(AntennaType type)
        {
            // The type is checked before the sensor error check, so an unsupported type gives an
            // ArgumentException even when the sensor would also throw.
            if(!this.IsSupported(type))
            {
                throw new ArgumentException("Given antenna type is not supported", nameof(type));
            }

            this._sensor.ThrowSensorErrors();

            if (!this.IsSupported(type))
            {
                throw new ArgumentException("Given antenna type is not supported", nameof(type));
            }

            switch (type)
            {
                case AntennaType.External:
                    // Built from the simulator's external antenna type, serial number and height,
                    // with every MeasurementMethod enum value offered as available.
                    return new AntennaExternal(this._sensor.Simulator.GetAntennaTypeLastSet(),
                        this._sensor.Simulator.GetAntennaSnLastSet(), this._sensor.Simulator.GetAntennaHeight(),
                        Enum.GetValues(typeof(MeasurementMethod)).Cast<MeasurementMethod>());

                case AntennaType.Internal:
                    // Read from separate internal-antenna getters, so writing the external antenna
                    // in SetAntenna does not change what is returned here.
                    return new AntennaInternal(this._sensor.Simulator.GetInternalAntennaType(),
                        this._sensor.Simulator.GetInternalAntennaSn(),
                        this._sensor.Simulator.GetInternalAntennaHeight(),
                        Enum.GetValues(typeof(MeasurementMethod)).Cast<MeasurementMethod>());
            }

            // Reached only for a type that passes IsSupported but has no case in the switch.
            throw new ArgumentException("Unknown antenna type", nameof(type));
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.Antenna.ISsiAntennaConfiguration.ListSupportedAntennaTypes"/>
        public override IEnumerable<AntennaType> ListSupportedAntennaTypes()
        {
            // Yields the two types that GetAntenna's switch handles.
            yield return AntennaType.External;
            yield return AntennaType.Internal;
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.Antenna.ISsiAntennaConfiguration.SetAntenna"/>
        public override void SetAntenna(IAntenna antenna)
        {
            if (antenna == null)
            {
                throw new ArgumentNullException("Antenna");
            }

            this._sensor.ThrowSensorErrors();

            // Dispatches on the reported Type, not the runtime class, so an External-typed antenna
            // that is not an AntennaExternal makes the cast throw InvalidCastException.
            switch (antenna.Type)
            {
                case AntennaType.External:
                    var externalAntenna = (AntennaExternal)antenna;
                    this._sensor.Simulator.SetAntennaInfo(externalAntenna.ID, externalAntenna.SerialNumber);
                    this._sensor.Simulator.SetAntennaHeight(antenna.HeightConfiguration);
                    break;
                // Any type other than External, Internal included, only updates the internal
                // antenna height; its ID and serial number are not stored.
                default:
                    this._sensor.Simulator.SetInternalAntennaHeight(antenna.HeightConfiguration);
                    break;
            }
        }
    }
}
