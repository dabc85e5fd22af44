// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): the other GNSS features:
// antenna, electronic bubble, NMEA output, option codes, RTX QuickStart and subscriptions
// (Brimeto.Ssi.Interfaces.* and Brimeto.Ssi.DriverCommon.Interfaces.*).
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Ssi.Interfaces.Gnss;

namespace Brimeto.Ssi.Interfaces.Gnss.Antenna
{
    public enum AntennaType
    {
        External,
        Internal
    }

    public enum MeasurementMethod
    {
        SlantHeight
    }

    public class AntennaHeightConfiguration
    {
        public AntennaHeightConfiguration(double height, MeasurementMethod measurementMethod)
        {
            Height = height;
            MeasurementMethod = measurementMethod;
        }

        public double Height { get; private set; }
        public MeasurementMethod MeasurementMethod { get; private set; }
    }

    public interface IAntenna
    {
        AntennaType Type { get; }
        AntennaHeightConfiguration HeightConfiguration { get; }
    }

    public class AntennaExternal : IAntenna
    {
        public AntennaExternal(int id, string serialNumber, AntennaHeightConfiguration heightConfiguration, IEnumerable<MeasurementMethod> supportedMeasurementMethods)
        {
            ID = id;
            SerialNumber = serialNumber;
            HeightConfiguration = heightConfiguration;
            SupportedMeasurementMethods = supportedMeasurementMethods;
        }

        public AntennaType Type => AntennaType.External;
        public int ID { get; private set; }
        public string SerialNumber { get; private set; }
        public AntennaHeightConfiguration HeightConfiguration { get; private set; }
        public IEnumerable<MeasurementMethod> SupportedMeasurementMethods { get; private set; }
    }

    public class AntennaInternal : IAntenna
    {
        public AntennaInternal(int id, string serialNumber, AntennaHeightConfiguration heightConfiguration, IEnumerable<MeasurementMethod> supportedMeasurementMethods)
        {
            ID = id;
            SerialNumber = serialNumber;
            HeightConfiguration = heightConfiguration;
            SupportedMeasurementMethods = supportedMeasurementMethods;
        }

        public AntennaType Type => AntennaType.Internal;
        public int ID { get; private set; }
        public string SerialNumber { get; private set; }
        public AntennaHeightConfiguration HeightConfiguration { get; private set; }
        public IEnumerable<MeasurementMethod> SupportedMeasurementMethods { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Antenna
{
    using Brimeto.Ssi.Interfaces.Gnss.Antenna;

    public abstract class SsiAntennaBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.Antenna;

        public abstract IAntenna GetAntenna(AntennaType type);

        public abstract IEnumerable<AntennaType> ListSupportedAntennaTypes();

        public abstract void SetAntenna(IAntenna antenna);

        public bool IsSupported(AntennaType type)
        {
            return ListSupportedAntennaTypes().Contains(type);
        }
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss.ElectronicBubble
{
    public enum MotionSensorState
    {
        Enabled,
        Ok
    }

    /// <summary>
    /// Tilt of the pole on its two axes.
    /// </summary>
    public class TiltValues
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class TiltValuesChangedEventArgs : EventArgs
    {
        public TiltValuesChangedEventArgs(TiltValues tiltValues)
        {
            TiltValues = tiltValues;
        }

        public TiltValues TiltValues { get; private set; }
    }

    public class ElectronicBubbleStateChangedEventArgs : EventArgs
    {
        public ElectronicBubbleStateChangedEventArgs(MotionSensorState electronicBubbleState)
        {
            ElectronicBubbleState = electronicBubbleState;
        }

        public MotionSensorState ElectronicBubbleState { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.ElectronicBubble
{
    /// <summary>
    /// When the bubble was last calibrated and how many hours a calibration stays valid.
    /// </summary>
    public class CalibrationAgeInformation
    {
        public CalibrationAgeInformation(DateTime lastCalibration, int ageLimitHours)
        {
            LastCalibration = lastCalibration;
            AgeLimitHours = ageLimitHours;
        }

        public DateTime LastCalibration { get; private set; }
        public int AgeLimitHours { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss
{
    using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.ElectronicBubble;
    using Brimeto.Ssi.Interfaces.Gnss.ElectronicBubble;

    /// <summary>
    /// Electronic bubble of a sensor; raises <see cref="TiltValuesChanged"/> and
    /// <see cref="ElectronicBubbleStateChanged"/> for what its driver hands on.
    /// </summary>
    public abstract class SsiElectronicBubbleBase : ISsiInterface
    {
        protected SsiElectronicBubbleBase(MotionSensorState initialState)
        {
            ElectronicBubbleState = initialState;
        }

        public event EventHandler<TiltValuesChangedEventArgs> TiltValuesChanged;

        public event EventHandler<ElectronicBubbleStateChangedEventArgs> ElectronicBubbleStateChanged;

        public InterfaceType InterfaceType => InterfaceType.ElectronicBubble;

        public MotionSensorState ElectronicBubbleState { get; private set; }

        public abstract TiltValues GetTiltValues();

        public abstract void SetCalibrationAgeLimit(int calibrationAgeLimit);

        public abstract CalibrationAgeInformation GetCalibrationAgeInformation();

        protected void OnTiltValuesChanged(TiltValues tiltValues)
        {
            EventHandler<TiltValuesChangedEventArgs> handler = TiltValuesChanged;
            if (handler != null)
            {
                handler(this, new TiltValuesChangedEventArgs(tiltValues));
            }
        }

        protected void OnElectronicBubbleStateChanged(MotionSensorState state)
        {
            ElectronicBubbleState = state;
            EventHandler<ElectronicBubbleStateChangedEventArgs> handler = ElectronicBubbleStateChanged;
            if (handler != null)
            {
                handler(this, new ElectronicBubbleStateChangedEventArgs(state));
            }
        }
    }

    public abstract class SsiOptionCodeBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.OptionCode;

        public abstract void InstallOptionCode(string code);
    }

    /// <summary>
    /// RTX QuickStart (beta): starts RTX from a known reference position.
    /// </summary>
    public abstract class SsiRtxQuickStartBetaBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.RtxQuickStart;

        public Brimeto.Ssi.Interfaces.Gnss.RtxQuickStart.RtxInitializationState CurrentState { get; protected set; }

        public abstract void InitRtxReferencePosition(Coordinates coordinates);

        public abstract void CompleteInitialization();

        public abstract void CancelInitRtxReferencePosition();
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss.RtxQuickStart
{
    public enum RtxInitializationState
    {
        Initialized
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss.NMEAOutput
{
    /// <summary>
    /// A port NMEA can be sent to; the ports are fixed instances.
    /// </summary>
    public sealed class NmeaDevicePort
    {
        public static readonly NmeaDevicePort BluetoothOne = new NmeaDevicePort("BluetoothOne");
        public static readonly NmeaDevicePort BluetoothTwo = new NmeaDevicePort("BluetoothTwo");
        public static readonly NmeaDevicePort BluetoothThree = new NmeaDevicePort("BluetoothThree");
        public static readonly NmeaDevicePort SerialOne = new NmeaDevicePort("SerialOne");
        public static readonly NmeaDevicePort SerialTwo = new NmeaDevicePort("SerialTwo");

        private readonly string _name;

        private NmeaDevicePort(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public interface INmeaOutputSettings
    {
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.NMEA
{
    using Brimeto.Ssi.Interfaces.Gnss.NMEAOutput;

    public class OutputSettings : INmeaOutputSettings
    {
        public OutputSettings(NmeaDevicePort port)
        {
            Port = port;
        }

        public NmeaDevicePort Port { get; private set; }
    }

    public abstract class SsiNmeaOutputBetaBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.NmeaOutput;

        public abstract IEnumerable<NmeaDevicePort> ListSupportedNmeaDevicePort();

        public abstract void ConfigureNmeaOutput(INmeaOutputSettings outputSettings);

        public abstract INmeaOutputSettings CreateNmeaOutputSettings(NmeaDevicePort nmeaDevicePort);
    }
}

namespace Brimeto.Ssi.Interfaces.Subscriptions
{
    /// <summary>
    /// A kind of subscription; the kinds are fixed instances (see SubscriptionTypeGnss).
    /// </summary>
    public class SubscriptionType
    {
        private readonly string _name;

        public SubscriptionType(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public interface ISubscription
    {
    }

    public class Subscription : ISubscription
    {
        public Subscription(SubscriptionType subscriptionType, DateTime startDate, DateTime endDate, string licenseKey)
        {
            SubscriptionType = subscriptionType;
            StartDate = startDate;
            EndDate = endDate;
            LicenseKey = licenseKey;
        }

        public SubscriptionType SubscriptionType { get; private set; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
        public string LicenseKey { get; private set; }
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss.Subscriptions
{
    using Brimeto.Ssi.Interfaces.Subscriptions;

    public static class SubscriptionTypeGnss
    {
        public static readonly SubscriptionType xFill = new SubscriptionType("xFill");
        public static readonly SubscriptionType RTX = new SubscriptionType("RTX");
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Subscriptions
{
    using Brimeto.Ssi.Interfaces.Subscriptions;

    public abstract class SsiSubscriptionsBase : ISsiInterface
    {
        public InterfaceType InterfaceType => InterfaceType.Subscriptions;

        public abstract IEnumerable<SubscriptionType> ListSupportedSubscriptionTypes();

        public abstract bool HasSubscription(SubscriptionType subscriptionType);

        public abstract ISubscription GetSubscription(SubscriptionType subscriptionType);
    }
}
