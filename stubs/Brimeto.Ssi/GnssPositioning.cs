// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): streaming states,
// coordinates, positioning observations and satellites (Brimeto.Ssi.Interfaces[.Gnss[.Positioning|
// .Satellites]] and Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning|.Satellites).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.Ssi.Interfaces
{
    /// <summary>
    /// Streaming state of a feature interface; each feature uses its own subset of the values.
    /// </summary>
    public enum StreamingState
    {
        Off,
        On,
        Stopping,
        Closing,
        Stopped,
        Starting,
        Started,
        Streaming,
        StreamingStarting,
        StreamingStarted,
        StreamingStopping,
        StreamingStopped
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss
{
    /// <summary>
    /// Geodetic coordinates, latitude and longitude in radians.
    /// </summary>
    public class Coordinates
    {
        public Coordinates(double latitude, double longitude, double height)
        {
            Latitude = latitude;
            Longitude = longitude;
            Height = height;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double Height { get; private set; }
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss.Positioning
{
    public enum ObservationType
    {
        SolutionType,
        DilutionOfPrecision,
        Precision,
        Coordinate,
        Satellites,
        GpsTime,
        CorrectionAge,
        GeoidUndulation
    }

    public interface IObservation
    {
        ObservationType Type { get; }
    }

    public interface ICoordinateObservation : IObservation
    {
        Coordinates Coordinates { get; }
    }

    public interface IObservationContainer
    {
        bool HasObservation<T>(ObservationType observationType);
        T GetObservation<T>(ObservationType observationType);
    }

    public class PositioningObservationEventArgs : EventArgs
    {
        private readonly IObservationContainer _observations;

        public PositioningObservationEventArgs(IObservationContainer observations)
        {
            _observations = observations;
        }

        public IObservationContainer GetObservations()
        {
            return _observations;
        }
    }

    public enum PositioningParameterType
    {
        Motion
    }

    public interface IPositioningParameter
    {
    }

    public class PositioningSettings
    {
    }

    public enum MotionState
    {
        Static
    }

    public enum SolutionType
    {
        Autonomous,
        Code,
        Float,
        Fixed,
        RtkFixed
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning
{
    using Brimeto.Ssi.Interfaces;
    using Brimeto.Ssi.Interfaces.Gnss;
    using Brimeto.Ssi.Interfaces.Gnss.Positioning;

    /// <summary>
    /// The observations of one epoch, in the order they were added.
    /// </summary>
    public class ObservationContainer : IObservationContainer
    {
        private readonly List<IObservation> _observations = new List<IObservation>();

        public void Add(IObservation observation)
        {
            _observations.Add(observation);
        }

        public bool HasObservation<T>(ObservationType observationType)
        {
            return _observations.Any(o => o.Type == observationType && o is T);
        }

        public T GetObservation<T>(ObservationType observationType)
        {
            return _observations.Where(o => o.Type == observationType).OfType<T>().FirstOrDefault();
        }
    }

    public class SolutionTypeObservation : IObservation
    {
        public SolutionTypeObservation(SolutionType solutionType)
        {
            SolutionType = solutionType;
        }

        public ObservationType Type => ObservationType.SolutionType;
        public SolutionType SolutionType { get; private set; }
    }

    public class CoordinateObservation : ICoordinateObservation
    {
        public CoordinateObservation(Coordinates coordinates)
        {
            Coordinates = coordinates;
        }

        public ObservationType Type => ObservationType.Coordinate;
        public Coordinates Coordinates { get; private set; }
    }

    public class SatellitesObservation : IObservation
    {
        public SatellitesObservation(int satellitesUsed)
        {
            SatellitesUsed = satellitesUsed;
        }

        public ObservationType Type => ObservationType.Satellites;
        public int SatellitesUsed { get; private set; }
    }

    public class GpsTimeObservation : IObservation
    {
        public GpsTimeObservation(DateTime time, int leapSeconds)
        {
            Time = time;
            LeapSeconds = leapSeconds;
        }

        public ObservationType Type => ObservationType.GpsTime;
        public DateTime Time { get; private set; }
        public int LeapSeconds { get; private set; }
    }

    public class DilutionOfPrecisionObservation : IObservation
    {
        public DilutionOfPrecisionObservation(double hdop, double vdop, double pdop)
        {
            Hdop = hdop;
            Vdop = vdop;
            Pdop = pdop;
        }

        public ObservationType Type => ObservationType.DilutionOfPrecision;
        public double Hdop { get; private set; }
        public double Vdop { get; private set; }
        public double Pdop { get; private set; }
    }

    public class PrecisionObservation : IObservation
    {
        public PrecisionObservation(double horizontal, double vertical)
        {
            Horizontal = horizontal;
            Vertical = vertical;
        }

        public ObservationType Type => ObservationType.Precision;
        public double Horizontal { get; private set; }
        public double Vertical { get; private set; }
    }

    public class CorrectionAgeObservation : IObservation
    {
        public CorrectionAgeObservation(TimeSpan age)
        {
            Age = age;
        }

        public ObservationType Type => ObservationType.CorrectionAge;
        public TimeSpan Age { get; private set; }
    }

    public class GeoidUndulationObservation : IObservation
    {
        public GeoidUndulationObservation(double undulation, string model)
        {
            Undulation = undulation;
            Model = model;
        }

        public ObservationType Type => ObservationType.GeoidUndulation;
        public double Undulation { get; private set; }
        public string Model { get; private set; }
    }

    public class PositioningParameterMotionState : IPositioningParameter
    {
        public PositioningParameterMotionState(IEnumerable<MotionState> motionStates)
        {
            MotionStates = motionStates;
        }

        public IEnumerable<MotionState> MotionStates { get; private set; }
    }

    /// <summary>
    /// Positioning interface of a sensor; raises <see cref="NewPositioningObservations"/> for the
    /// observations its driver hands on.
    /// </summary>
    public abstract class SsiPositioningBase : ISsiInterface
    {
        protected SsiPositioningBase(ISensor sensor)
        {
        }

        public event EventHandler<PositioningObservationEventArgs> NewPositioningObservations;

        public InterfaceType InterfaceType => InterfaceType.Positioning;

        public StreamingState CurrentStreamingState { get; protected set; }

        public abstract IEnumerable<PositioningParameterType> ListSupportedPositioningParameterTypes();

        public abstract IPositioningParameter CreatePositioningParameter(PositioningParameterType positioningParameterType);

        public abstract void StartPositioning(PositioningSettings settings);

        public bool IsSupported(PositioningParameterType positioningParameterType)
        {
            return ListSupportedPositioningParameterTypes().Contains(positioningParameterType);
        }

        protected void OnNewPositioningObservations(object sender, PositioningObservationEventArgs e)
        {
            EventHandler<PositioningObservationEventArgs> handler = NewPositioningObservations;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}

namespace Brimeto.Ssi.Interfaces.Gnss.Satellites
{
    /// <summary>
    /// Satellite system. Values 0 to 3 are the systems a receiver tracks most; the other spellings
    /// are aliases.
    /// </summary>
    public enum SatelliteType
    {
        GPS = 0,
        GLONASS = 1,
        GalileoPRN = 2,
        Beidou = 3,
        Sbas = 4,
        QZSS = 5,
        OmniSTAR = 6,
        IRNSS = 7,
        Gps = GPS,
        GpsSps = GPS,
        Glonass = GLONASS,
        Galileo = GalileoPRN,
        BeiDou = Beidou,
        WAAS = Sbas,
        Qzss = QZSS
    }

    public interface ISatellite
    {
        int Number { get; }
        SatelliteType SatelliteType { get; }
    }

    public interface ISatelliteContainer
    {
        IEnumerable<ISatellite> Satellites { get; }
    }

    public class SatelliteUpdateEventArgs : EventArgs
    {
        public SatelliteUpdateEventArgs(ISatelliteContainer satelliteContainer)
        {
            SatelliteContainer = satelliteContainer;
        }

        public ISatelliteContainer SatelliteContainer { get; private set; }
    }

    public enum SatelliteMaskParameterType
    {
        MinElevation,
        TrackGPS,
        TrackGlonass,
        TrackGalileo,
        TrackBeiDou,
        TrackQZSS
    }

    public interface ISatelliteMaskParameter
    {
        SatelliteMaskParameterType Type { get; }
    }

    public interface ISatelliteMaskParameterMinElevation : ISatelliteMaskParameter
    {
        double MinElevation { get; }
    }

    public interface ISatelliteMaskParameterTrackGPS : ISatelliteMaskParameter
    {
        bool TrackGPS { get; }
    }

    public interface ISatelliteMaskParameterTrackGlonass : ISatelliteMaskParameter
    {
        bool TrackGlonass { get; }
    }

    public interface ISatelliteMaskParameterTrackGalileo : ISatelliteMaskParameter
    {
        bool TrackGalileo { get; }
    }

    public interface ISatelliteMaskParameterTrackBeiDou : ISatelliteMaskParameter
    {
        bool TrackBeiDou { get; }
    }

    public interface ISatelliteMaskParameterTrackQZSS : ISatelliteMaskParameter
    {
        bool TrackQZSS { get; }
    }

    /// <summary>
    /// Elevation mask in degrees, with the range a receiver accepts.
    /// </summary>
    public class SatelliteMaskParameterMinElevation : ISatelliteMaskParameterMinElevation
    {
        public SatelliteMaskParameterMinElevation(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public SatelliteMaskParameterType Type => SatelliteMaskParameterType.MinElevation;
        public double Minimum { get; private set; }
        public double Maximum { get; private set; }
        public double MinElevation { get; set; }
    }

    public class SatelliteMaskParameterTrackGPS : ISatelliteMaskParameterTrackGPS
    {
        public SatelliteMaskParameterType Type => SatelliteMaskParameterType.TrackGPS;
        public bool TrackGPS { get; set; }
    }

    public class SatelliteMaskParameterTrackGlonass : ISatelliteMaskParameterTrackGlonass
    {
        public SatelliteMaskParameterType Type => SatelliteMaskParameterType.TrackGlonass;
        public bool TrackGlonass { get; set; }
    }

    public class SatelliteMaskParameterTrackGalileo : ISatelliteMaskParameterTrackGalileo
    {
        public SatelliteMaskParameterType Type => SatelliteMaskParameterType.TrackGalileo;
        public bool TrackGalileo { get; set; }
    }

    public class SatelliteMaskParameterTrackBeiDou : ISatelliteMaskParameterTrackBeiDou
    {
        public SatelliteMaskParameterType Type => SatelliteMaskParameterType.TrackBeiDou;
        public bool TrackBeiDou { get; set; }
    }

    public class SatelliteMaskParameterTrackQZSS : ISatelliteMaskParameterTrackQZSS
    {
        public SatelliteMaskParameterType Type => SatelliteMaskParameterType.TrackQZSS;
        public bool TrackQZSS { get; set; }
    }

    public class SatelliteMask
    {
        public SatelliteMask(IEnumerable<ISatelliteMaskParameter> parameters)
        {
            Parameters = parameters;
        }

        public IEnumerable<ISatelliteMaskParameter> Parameters { get; private set; }
    }
}

namespace Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites
{
    using Brimeto.Ssi.Interfaces;
    using Brimeto.Ssi.Interfaces.Gnss.Satellites;

    /// <summary>
    /// One satellite; angles in radians.
    /// </summary>
    public class Satellite : ISatellite
    {
        public int Number { get; set; }
        public SatelliteType SatelliteType { get; set; }
        public char SatelliteTypeChar { get; set; }
        public double Azimuth { get; set; }
        public double Elevation { get; set; }
        public bool Enabled { get; set; }
        public bool Used { get; set; }
        public double SNR1 { get; set; }
    }

    public class SatelliteContainer : ISatelliteContainer
    {
        private readonly List<ISatellite> _satellites = new List<ISatellite>();

        public void Add(ISatellite satellite)
        {
            _satellites.Add(satellite);
        }

        public IEnumerable<ISatellite> Satellites => _satellites;
    }

    /// <summary>
    /// Satellite interface of a sensor; raises <see cref="SatellitesUpdate"/> for the updates its
    /// driver hands on.
    /// </summary>
    public abstract class SsiSatellitesBase : ISsiInterface
    {
        public event EventHandler<SatelliteUpdateEventArgs> SatellitesUpdate;

        public InterfaceType InterfaceType => InterfaceType.Satellites;

        public StreamingState CurrentStreamingState { get; protected set; }

        public abstract IEnumerable<SatelliteMaskParameterType> ListSupportedSatelliteMaskParameterTypes();

        public abstract ISatelliteMaskParameter CreateSatelliteMaskParameter(SatelliteMaskParameterType satelliteMaskParameterType);

        public abstract SatelliteMask GetSatelliteMask();

        public abstract void SetSatelliteMask(SatelliteMask satelliteMask);

        public abstract void StartSatelliteStreaming();

        public abstract void StopSatelliteStreaming();

        public abstract void SetSatelliteEnabled(ISatellite satellite, bool enabled);

        public abstract IEnumerable<SatelliteType> ListSupportedSatelliteTypes();

        public abstract void ResetSatelliteTracking();

        public bool IsSupported(SatelliteMaskParameterType satelliteMaskParameterType)
        {
            return ListSupportedSatelliteMaskParameterTypes().Contains(satelliteMaskParameterType);
        }

        protected void OnSatellitesUpdate(ISatelliteContainer satelliteContainer)
        {
            EventHandler<SatelliteUpdateEventArgs> handler = SatellitesUpdate;
            if (handler != null)
            {
                handler(this, new SatelliteUpdateEventArgs(satelliteContainer));
            }
        }
    }
}
