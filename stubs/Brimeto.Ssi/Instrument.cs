// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): the instrument features the
// mock base offers: tilt, compensator, joystick, power, PPM/pressure/temperature, sensor properties
// and servo (Brimeto.Ssi.Interfaces.* and Brimeto.Ssi.DriverCommon.Interfaces.*).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Ssi.Interfaces.Tilt
{
    public enum TiltState
    {
        Level,
        OutOfLevel,
        Normal,
        Inverted
    }

    /// <summary>
    /// Tilt of the instrument in radians, Y before X.
    /// </summary>
    public class LevelTilt
    {
        public LevelTilt(TiltState state, double y, double x)
        {
            State = state;
            Y = y;
            X = x;
        }

        public TiltState State { get; private set; }
        public double Y { get; private set; }
        public double X { get; private set; }
    }

    public class TiltChangedEventArgs : EventArgs
    {
        public TiltChangedEventArgs(LevelTilt tilt)
        {
            Tilt = tilt;
        }

        public LevelTilt Tilt { get; private set; }
    }

    public class TiltStateChangedEventArgs : EventArgs
    {
        public TiltStateChangedEventArgs(TiltState tiltState)
        {
            TiltState = tiltState;
        }

        public TiltState TiltState { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Tilt
{
    using Brimeto.Ssi.Interfaces;
    using Brimeto.Ssi.Interfaces.Tilt;

    /// <summary>
    /// Tilt interface; raises <see cref="TiltChanged"/> and <see cref="TiltStateChanged"/> for what
    /// its driver hands on.
    /// </summary>
    public abstract class SsiTiltBase : ISsiInterface
    {
        public event EventHandler<TiltChangedEventArgs> TiltChanged;

        public event EventHandler<TiltStateChangedEventArgs> TiltStateChanged;

        public InterfaceType InterfaceType => InterfaceType.Tilt;

        public StreamingState StreamingState { get; protected set; }

        public abstract IEnumerable<TiltState> ListSupportedTiltStates();

        public abstract LevelTilt GetTilt();

        public abstract void StartStreamingTiltValues();

        public abstract void StopStreamingTiltValues();

        protected void OnTiltChanged(TiltChangedEventArgs e)
        {
            EventHandler<TiltChangedEventArgs> handler = TiltChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected void OnTiltStateChanged(TiltStateChangedEventArgs e)
        {
            EventHandler<TiltStateChangedEventArgs> handler = TiltStateChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

    public abstract class SsiTiltCompensatorBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.TiltCompensator;

        public abstract bool IsCompensatorEnabled { get; }

        public abstract void EnableCompensator();

        public abstract void DisableCompensator();
    }
}

namespace Brimeto.Ssi.Interfaces.Joystick
{
    public enum JoystickTurnType
    {
        PresetDirection,
        VariableDirection
    }

    public enum TurningState
    {
        Ready,
        Starting,
        Running,
        Stopping
    }

    /// <summary>
    /// Direction of a preset joystick turn: Up and Down move the vertical (zenith) angle.
    /// </summary>
    public enum JoystickPresetDirection
    {
        Left,
        Right,
        Up,
        Down
    }

    public interface IJoystickTurn
    {
        JoystickTurnType Type { get; }
    }

    public interface IJoystickTurnPresetDirection : IJoystickTurn
    {
        JoystickPresetDirection Preset { get; }

        /// <summary>
        /// Speed as a fraction of full speed (1.0).
        /// </summary>
        double Speed { get; }
    }

    public interface IJoystickTurnVariableDirection : IJoystickTurn
    {
        double HorizontalSpeed { get; }
        double VerticalSpeed { get; }
    }

    public class JoystickTurnPresetDirection : IJoystickTurnPresetDirection
    {
        public JoystickTurnPresetDirection(double speed)
        {
            Speed = speed;
        }

        public JoystickTurnType Type => JoystickTurnType.PresetDirection;
        public JoystickPresetDirection Preset { get; set; }
        public double Speed { get; set; }
    }

    public class JoystickTurnVariableDirection : IJoystickTurnVariableDirection
    {
        public JoystickTurnVariableDirection(double maxSpeed)
        {
            MaxSpeed = maxSpeed;
        }

        public JoystickTurnType Type => JoystickTurnType.VariableDirection;
        public double MaxSpeed { get; private set; }
        public double HorizontalSpeed { get; set; }
        public double VerticalSpeed { get; set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Joystick
{
    using Brimeto.Ssi.Interfaces.Joystick;

    public abstract class SsiJoystickBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.Joystick;

        public TurningState TurningState { get; protected set; }

        public abstract IEnumerable<JoystickTurnType> ListSupportedTurnTypes();

        public abstract IJoystickTurn CreateTurn(JoystickTurnType turnType);

        public abstract void StartJoystick(IJoystickTurn turn);

        public abstract void StopJoystick();

        public bool IsSupported(JoystickTurnType turnType)
        {
            return ListSupportedTurnTypes().Contains(turnType);
        }
    }
}

namespace Brimeto.Ssi.Interfaces.Power
{
    public interface IPowerSource
    {
    }

    public enum BatteryChargingState
    {
        Charging,
        Charged
    }

    public enum BatteryState
    {
        Normal,
        Low,
        Empty
    }

    public enum ExternalPowerState
    {
        NotAvailable
    }

    public abstract class BatteryPowerSource : IPowerSource
    {
        protected BatteryPowerSource(string name, int level, BatteryChargingState chargingState)
        {
            Name = name;
            Level = level;
            ChargingState = chargingState;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Charge in percent.
        /// </summary>
        public int Level { get; set; }

        public BatteryChargingState ChargingState { get; set; }
    }

    /// <summary>
    /// A battery inside the instrument. Its state follows from its level, as
    /// <see cref="GetStateInternal"/> tells, so the state given at creation is not kept.
    /// </summary>
    public abstract class InternalBattery : BatteryPowerSource
    {
        protected InternalBattery(string name, int level, BatteryChargingState chargingState, BatteryState initialState)
            : base(name, level, chargingState)
        {
        }

        public BatteryState State => GetStateInternal();

        protected abstract BatteryState GetStateInternal();
    }

    public class ExternalPower : IPowerSource
    {
        public ExternalPower(string name, ExternalPowerState state)
        {
            Name = name;
            State = state;
        }

        public string Name { get; private set; }
        public ExternalPowerState State { get; private set; }
    }

    public class PowerSourceEventArgs : EventArgs
    {
        public PowerSourceEventArgs(IPowerSource powerSource)
        {
            PowerSource = powerSource;
        }

        public IPowerSource PowerSource { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Power
{
    using Brimeto.Ssi.Interfaces.Power;

    /// <summary>
    /// Power interface; raises <see cref="CurrentPowerSourceChanged"/> for what its driver hands on.
    /// </summary>
    public abstract class SsiPowerBase : ISsiInterface
    {
        public event EventHandler<PowerSourceEventArgs> CurrentPowerSourceChanged;

        public InterfaceType InterfaceType => InterfaceType.Power;

        public IPowerSource CurrentPowerSource { get; protected set; }

        public abstract IEnumerable<TPowerSource> GetPowerSources<TPowerSource>() where TPowerSource : class;

        protected void OnCurrentPowerSourceChanged(object sender, PowerSourceEventArgs e)
        {
            EventHandler<PowerSourceEventArgs> handler = CurrentPowerSourceChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces
{
    public abstract class SsiPpmCorrectionParameterBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.PpmCorrectionParameter;

        public abstract double CarrierWaveLength { get; }

        public abstract double RefractiveIndex { get; }
    }

    public abstract class SsiPressureBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.Pressure;

        public abstract double GetPressure();
    }

    public abstract class SsiTemperatureBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.Temperature;

        public abstract double GetTemperature();
    }
}

namespace Brimeto.Ssi.Interfaces.SensorProperties
{
    public interface ISensorProperty
    {
    }

    public class SensorNameProperty : ISensorProperty
    {
        public string Value { get; set; }
    }

    public class SensorModelProperty : ISensorProperty
    {
        public string Value { get; set; }
    }

    public class SensorSerialNumberProperty : ISensorProperty
    {
        public string Value { get; set; }
    }

    public class SensorFirmwareProperty : ISensorProperty
    {
        public string Value { get; set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.SensorProperties
{
    using Brimeto.Ssi.Interfaces.SensorProperties;

    public abstract class SsiSensorPropertiesBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.SensorProperties;

        protected abstract IEnumerable<ISensorProperty> Properties { get; }
    }
}

namespace Brimeto.Ssi.Interfaces.Servo
{
    public enum TurnToState
    {
        TurnToDone,
        TurnToStarted
    }

    public enum TurnToParameterType
    {
        Angle
    }

    public enum TurnToFeatureType
    {
    }

    public interface ITurnToFeature
    {
    }

    public interface ITurnToParameter
    {
    }

    public interface ITurnToParameterAngle : ITurnToParameter
    {
        SphericalAngles Angles { get; }
    }

    /// <summary>
    /// Target angles of a turn, with the largest angles the servo reaches; radians.
    /// </summary>
    public class TurnToParameterAngle : ITurnToParameterAngle
    {
        public TurnToParameterAngle(double horizontalAngle, double verticalAngle, double maxHorizontalAngle, double maxVerticalAngle)
        {
            Angles = new SphericalAngles(horizontalAngle, verticalAngle);
            MaxHorizontalAngle = maxHorizontalAngle;
            MaxVerticalAngle = maxVerticalAngle;
        }

        public SphericalAngles Angles { get; set; }
        public double MaxHorizontalAngle { get; private set; }
        public double MaxVerticalAngle { get; private set; }
    }

    public class TurnToSettings
    {
        public TurnToSettings(ITurnToParameter parameter)
        {
            Parameter = parameter;
        }

        public ITurnToParameter Parameter { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Servo
{
    using Brimeto.Ssi.Interfaces.Servo;

    public abstract class SsiServoBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.Servo;

        public TurnToState TurnToState { get; protected set; }

        public abstract ITurnToFeature CreateTurnToFeature(TurnToFeatureType turnToFeatureType);

        public abstract void TurnTo(ITurnToParameter parameter);

        public abstract void TurnTo(TurnToSettings turnToSettings);

        public abstract void CancelTurnTo();

        public abstract IEnumerable<TurnToParameterType> ListSupportedTurnToParameterTypes();

        public abstract IEnumerable<TurnToFeatureType> ListSupportedTurnToFeatureTypes(TurnToParameterType turnToParameterType);

        public abstract ITurnToParameter CreateTurnToParameter(TurnToParameterType turnToParameterType);
    }
}
