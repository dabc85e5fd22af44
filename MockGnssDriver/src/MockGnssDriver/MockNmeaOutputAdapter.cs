/*
 * Mocks NMEA output configuration. It lists five fixed device ports and hands out a settings
 * object for a port. A configuration is accepted by waiting only, without storing it in the
 * simulator. Each public call runs ThrowSensorErrors so that simulated sensor errors reach
 * callers.
 */
using System;
using System.Collections.Generic;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.NMEA;
using Brimeto.Ssi.Driver.MockBase;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.Interfaces.Gnss.NMEAOutput;

namespace MockGnssDriver
{
    internal class MockNmeaOutputAdapter : SsiNmeaOutputBetaBase
    {
        private readonly MockSensor _sensor;
        public MockNmeaOutputAdapter(MockSensor sensor)
        {
            this._sensor = sensor;
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.NMEAOutput.ISsiNmeaOutput.ListSupportedNmeaDevicePort"/>
        public override IEnumerable<NmeaDevicePort> ListSupportedNmeaDevicePort()
        {
            // Because this is an iterator, ThrowSensorErrors runs when enumeration starts, not
            // when the method is called.
            this._sensor.ThrowSensorErrors();
            yield return NmeaDevicePort.BluetoothOne;
            yield return NmeaDevicePort.BluetoothTwo;
            yield return NmeaDevicePort.BluetoothThree;
            yield return NmeaDevicePort.SerialOne;
            yield return NmeaDevicePort.SerialTwo;
        }

        public override void ConfigureNmeaOutput(INmeaOutputSettings outputSettings)
        {
            if (outputSettings == null)
            {
                throw new ArgumentNullException(nameof(outputSettings));
            }

            this._sensor.ThrowSensorErrors();

            // Blocks through MockSimulatorBase.WaitTimeOut(200) to mimic device latency; the
            // settings themselves are not applied anywhere.
            MockSimulatorBase.WaitTimeOut(200);
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.NMEAOutput.ISsiNmeaOutput.CreateNmeaOutputSettings"/>
        public override INmeaOutputSettings CreateNmeaOutputSettings(NmeaDevicePort nmeaDevicePort)
        {
            if (nmeaDevicePort == null)
            {
                throw new ArgumentNullException(nameof(nmeaDevicePort));
            }

            this._sensor.ThrowSensorErrors();
            // A new settings object is created for each call and bound to the given port; the
            // adapter keeps no reference to it.
            return new OutputSettings(nmeaDevicePort);
        }
    }
}
