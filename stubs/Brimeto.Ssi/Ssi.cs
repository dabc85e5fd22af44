// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): namespace Brimeto.Ssi,
// the driver and sensor contracts, the driver attribute, the SDK exceptions and the angle type.
using System;
using Brimeto.Ssi.Connection;

namespace Brimeto.Ssi
{
    /// <summary>
    /// Identity of a driver, named by its <see cref="SensorDriverAttribute"/>.
    /// </summary>
    public interface IDriverInformation
    {
        Guid UniqueId { get; }
        string DisplayName { get; }
        string Version { get; }
        string Copyright { get; }
        string LicenseName { get; }
    }

    /// <summary>
    /// Licence of the application that creates a driver.
    /// </summary>
    public interface IApplicationLicense
    {
    }

    /// <summary>
    /// A sensor as its user sees it: connect, then ask for its interfaces.
    /// </summary>
    public interface ISensor : IDisposable
    {
        ConnectionState ConnectionState { get; }
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        IConnectionParameter CreateConnectionParameter(ConnectionParameterType connectionParameterType);
        void Connect(ConnectionSettings connectionSettings);
        void Disconnect();
        T GetInterface<T>();
    }

    /// <summary>
    /// One feature interface of a sensor.
    /// </summary>
    public interface ISsiInterface
    {
        InterfaceType InterfaceType { get; }
    }

    public enum InterfaceType
    {
        Positioning,
        Satellites,
        Rtk,
        Antenna,
        ElectronicBubble,
        NmeaOutput,
        OptionCode,
        RtxQuickStart,
        Subscriptions,
        SensorProperties,
        Power,
        Tilt,
        TiltCompensator,
        Joystick,
        Servo,
        PpmCorrectionParameter,
        Pressure,
        Temperature
    }

    /// <summary>
    /// Marks a driver class; names the type of its driver information.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SensorDriverAttribute : System.Attribute
    {
        public SensorDriverAttribute(Type driverInformationType)
        {
            DriverInformationType = driverInformationType;
        }

        public Type DriverInformationType { get; private set; }
    }

    public class SsiException : Exception
    {
        public SsiException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    /// <summary>
    /// Derives from System's, so a catch of either kind sees it.
    /// </summary>
    public class OperationCanceledException : System.OperationCanceledException
    {
        public OperationCanceledException(string message) : base(message)
        {
        }
    }

    public class OperationNotSupportedException : Exception
    {
        public OperationNotSupportedException(string message) : base(message)
        {
        }
    }

    public class OperationTimeoutException : Exception
    {
        public OperationTimeoutException(string message) : base(message)
        {
        }
    }

    public class NotSupportedModeException : Exception
    {
        public NotSupportedModeException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Horizontal and vertical angle in radians.
    /// </summary>
    public class SphericalAngles
    {
        public SphericalAngles(double horizontalAngle, double verticalAngle)
        {
            HorizontalAngle = horizontalAngle;
            VerticalAngle = verticalAngle;
        }

        public double HorizontalAngle { get; private set; }
        public double VerticalAngle { get; private set; }

        public static SphericalAngles Add(SphericalAngles angles, double deltaHorizontal, double deltaVertical)
        {
            return new SphericalAngles(angles.HorizontalAngle + deltaHorizontal, angles.VerticalAngle + deltaVertical);
        }
    }
}
