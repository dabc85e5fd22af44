/*
 * Bridges the mock simulator to the electronic bubble interface. Simulator events for tilt values
 * and bubble state are forwarded to the base class notifiers, and queries read tilt and
 * calibration age from the simulator. The adapter starts in MotionSensorState.Enabled and
 * subscribes in its constructor, so events are forwarded as soon as it exists.
 */
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.ElectronicBubble;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.ElectronicBubble;

namespace MockGnssDriver
{
    internal class MockElectronicBubbleAdapter : Brimeto.Ssi.DriverCommon.Interfaces.Gnss.SsiElectronicBubbleBase
    {
        private readonly MockSensor _sensor;
        public MockElectronicBubbleAdapter(MockSensor sensor)
            : base(MotionSensorState.Enabled)
        {
            this._sensor = sensor;

            // Each handler only relays the event payload to the matching base-class On method,
            // which raises the interface's change events.
            this._sensor.Simulator.NewElectronicBubbleState += SensorOnNewElectronicBubbleState;
            this._sensor.Simulator.NewTiltValues += SensorOnNewTiltValues;
        }

        private void SensorOnNewTiltValues(object sender, TiltValuesChangedEventArgs e)
        {
            this.OnTiltValuesChanged(e.TiltValues);
        }

        private void SensorOnNewElectronicBubbleState(object sender, ElectronicBubbleStateChangedEventArgs e)
        {
            this.OnElectronicBubbleStateChanged(e.ElectronicBubbleState);
        }

        /// <see cref="ISsiElectronicBubble.GetTiltValues"/>
        public override TiltValues GetTiltValues()
        {
            this._sensor.ThrowSensorErrors();
            // Tilt values come from the simulator's CreateTiltValues at call time, after the
            // sensor error check.
            return this._sensor.Simulator.CreateTiltValues();
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.ElectronicBubble.ISsiElectronicBubble.SetCalibrationAgeLimit"/>
        public override void SetCalibrationAgeLimit(int calibrationAgeLimit)
        {
            // Unlike the getters, this skips ThrowSensorErrors, so the limit is stored even while
            // the sensor is set to raise errors.
            this._sensor.Simulator.SetHoursLimit(calibrationAgeLimit);
        }

        /// <see cref="Brimeto.Ssi.Interfaces.Gnss.ElectronicBubble.ISsiElectronicBubble.GetCalibrationAgeInformation"/>
        public override CalibrationAgeInformation GetCalibrationAgeInformation()
        {
            this._sensor.ThrowSensorErrors();
            // Pairs the simulator's current time with the hours limit last passed in through
            // SetHoursLimit.
            return new CalibrationAgeInformation(this._sensor.Simulator.GetCurrentTime(), this._sensor.Simulator.GetHoursLimit());
        }
    }
}
