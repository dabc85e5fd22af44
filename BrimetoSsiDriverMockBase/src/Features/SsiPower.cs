/*
 * Simulates two internal batteries and an external charger, stepped by the simulator's instrument
 * timer. On each tick the active battery loses one level; when A reaches 0 the source moves to B,
 * and when B reaches 0 it moves to the charger with both batteries marked Charging. On the charger
 * both batteries gain one level per tick until A reaches 100, when both become Charged and A is
 * the source again. Each tick raises CurrentPowerSourceChanged with the sensor as sender.
 */
using System;
using System.Collections.Generic;
using Brimeto.Ssi.DriverCommon.Interfaces.Power;
using Brimeto.Ssi.Interfaces.Power;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
    public class SsiPower : SsiPowerBase
    {
        #region Private data
        private readonly InternalBattery _batteryA;
        private readonly InternalBattery _batteryB;
        private readonly ExternalPower _powerCharger;
        private readonly MockSensorBase _sensor;
        private bool _chargingCurrentPowerSource;
        #endregion
                
        public SsiPower(MockSensorBase sensor)
        {
            _batteryA = new SimulatedBattery("Internal A");
            _batteryB = new SimulatedBattery("Internal B");
            _powerCharger = new ExternalPower("Charger", ExternalPowerState.NotAvailable);

            _sensor = sensor;
            // Battery levels change only while the simulator raises timer ticks.
            _sensor.Simulator.InstrumentTimerTicks += SimulatorInstrumentTimerTicks;

            // Starts on battery A at full level, so A drains first.
            CurrentPowerSource = _batteryA;
        }

        /// <inheritdoc cref="SsiPowerBase.GetPowerSources{TPowerSource}"/>
        public override IEnumerable<TPowerSource> GetPowerSources<TPowerSource>()
        {
            // ExternalPower yields the charger only; InternalBattery or IPowerSource yield the two
            // batteries; any other type yields nothing.
            if (typeof(TPowerSource) == typeof(ExternalPower))
            {
                yield return _powerCharger as TPowerSource;
            }

            if (typeof(TPowerSource) == typeof(InternalBattery) ||
                typeof(TPowerSource) == typeof(IPowerSource))
            {
                yield return _batteryA as TPowerSource;
                yield return _batteryB as TPowerSource;
            }
        }

        #region Private methods

        private void SimulatorInstrumentTimerTicks(object sender, EventArgs e)
        {
            ExternalPower currentExtPower = CurrentPowerSource as ExternalPower;
            if (currentExtPower != null)
            {
                _batteryA.Level++;
                _batteryB.Level++;
                // Only A is checked: both batteries sit at 0 when charging begins and rise
                // together, so both reach 100 on the same tick, 100 ticks after charging starts.
                if (_batteryA.Level == 100)
                {
                    ((BatteryPowerSource)_batteryA).ChargingState = BatteryChargingState.Charged;
                    ((BatteryPowerSource)_batteryB).ChargingState = BatteryChargingState.Charged;
                    CurrentPowerSource = _batteryA;
                    _chargingCurrentPowerSource = false;
                }
                OnCurrentPowerSourceChanged(_sensor, new PowerSourceEventArgs(CurrentPowerSource));
            }

            // Not an else: on the tick charging finishes, A is already the source here and drops
            // from 100 to 99 in that same tick.
            var battery = CurrentPowerSource as InternalBattery;
            if (battery == null) 
                return;
            // A battery at 0 is switched away from rather than decremented, so the next source
            // takes effect on the following tick.
            if (battery.Level == 0)
            {
                if (battery == _batteryA)
                {
                    CurrentPowerSource = _batteryB;
                    OnCurrentPowerSourceChanged(_sensor, new PowerSourceEventArgs(CurrentPowerSource));

                }
                else
                {
                    CurrentPowerSource = _powerCharger;
                    ((BatteryPowerSource) _batteryA).ChargingState = BatteryChargingState.Charging;
                    ((BatteryPowerSource) _batteryB).ChargingState = BatteryChargingState.Charging;
                    _chargingCurrentPowerSource = true;
                    OnCurrentPowerSourceChanged(_sensor, new PowerSourceEventArgs(CurrentPowerSource));
                }
            }
            else
            {
                battery.Level--;
                OnCurrentPowerSourceChanged(_sensor, new PowerSourceEventArgs(CurrentPowerSource));
            }
        }
        #endregion

        private class SimulatedBattery : InternalBattery
        {
            public SimulatedBattery(string name)
                :base(name,  100, BatteryChargingState.Charged,  BatteryState.Normal)
            {
                
            }

            protected override BatteryState GetStateInternal()
            {
                // Level 0 to 4 is Empty, 5 to 19 Low, 20 and above Normal; for example 19 gives
                // Low.
                if (Level < 5)
                {
                    return BatteryState.Empty;
                }
                if (Level < 20)
                {
                    return BatteryState.Low;
                }
                return BatteryState.Normal;
            }
        }
    }
}
