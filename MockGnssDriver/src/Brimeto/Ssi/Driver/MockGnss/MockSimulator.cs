/*
 * Simulates a GNSS receiver for a mock driver by raising positioning, reference-station, tilt and
 * satellite events on each instrument timer tick, with each kind of event gated by a flag that the
 * start, stop and wait methods set. The constructor picks a random home coordinate and ten random
 * satellites, which later ticks perturb, grow or shrink. Callers change the shared state through
 * the internal setters: antenna data, the satellite filter, the ignored-satellite list, tilt
 * calibration flags and the reference-station wait. A fixed RTK solution is only reported after
 * WaitForReferenceStation has finished without being released, and ResetReferenceStation returns
 * to autonomous output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.Antenna;
using Brimeto.Ssi.Interfaces.Gnss.ElectronicBubble;
using Brimeto.Ssi.Interfaces.Gnss.Rtk;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Driver.MockBase;
using Brimeto.Ssi.Interfaces;

namespace Brimeto.Ssi.Driver.MockGnss
{
    public class MockSimulator : MockSimulatorBase
    {
        #region Constructor

        public MockSimulator()
        {
            // Latitude is drawn from [0, π) and longitude from [0, 2π), so the folding below has
            // to bring them back into signed ranges.
            var lat = this.Random(this.Rnd, 0.0, Math.PI);
            var lon = this.Random(this.Rnd, 0.0, Math.PI*2);

            // Values above the half range are folded to negatives. For example, lat 2.0 becomes
            // π/2 − 2.0 ≈ −0.43, and lon 4.0 becomes π − 4.0 ≈ −0.86. The height is fixed at 91.
            this.coordinate = new Coordinates(lat > Math.PI/2 ? (Math.PI/2 - lat) : lat, lon > Math.PI ? (Math.PI-lon)  : lon, 91);

            this.CreateSatellites();
            this.ignoredSatellites = new List<ISatellite>();
            // The minimum elevation is kept in degrees and converted to radians only when the
            // satellites are filtered in the tick.
            this.currentMinElevation = 10;
            this.isTrackGPS = true;
            this.isTrackGlonass = true;
            this.isTrackGalileo = true;
            this.isTrackBeiDou = true;
            this.isTrackQzss = true;
        }
        #endregion Constructor

        #region MockSimulatorBase overrides

        /// <summary>
        /// Runs once per base timer tick. It emits a positioning bundle, a reference station and
        /// tilt values on every tick while their flags are set. Satellite lists go out every 5th
        /// tick, and the activity and enable updates happen every 20th tick, both keyed off the
        /// shared simTick counter.
        /// </summary>
        protected override void OnInstrumentTimerTicks()
        {
            base.OnInstrumentTimerTicks();

            var container = new ObservationContainer();
            if (this.hasPosition)
            {
                DateTime referenceTimeStamp = DateTime.Now;
                // The fixed and autonomous branches differ only in solution type and in the
                // horizontal and vertical precision range: 0.05–0.1 when fixed, 0.5–2.5 otherwise.
                if (this.hasFixedSolution)
                {
                    container.Add(new SolutionTypeObservation(SolutionType.RtkFixed));
                    container.Add(this.GetRandomizedDilutionofPrecision());
                    container.Add(new PrecisionObservation(this.Random(this.Rnd, 0.05, 0.1), this.Random(this.Rnd, 0.05, 0.1)));
                    container.Add(new CoordinateObservation(this.GetRandomizedCoordinates()));
                    // The reported count is the whole simulated list, including satellites that
                    // the elevation or constellation filter would drop from the satellite event.
                    container.Add(new SatellitesObservation(this.satellites.Count));
                    container.Add(new GpsTimeObservation(referenceTimeStamp, 0));
                }
                else
                {
                    container.Add(new SolutionTypeObservation(SolutionType.Autonomous));
                    container.Add(this.GetRandomizedDilutionofPrecision());
                    container.Add(new PrecisionObservation(this.Random(this.Rnd, 0.5, 2.5), this.Random(this.Rnd, 0.5, 2.5)));
                    container.Add(new CoordinateObservation(this.GetRandomizedCoordinates()));
                    container.Add(new SatellitesObservation(this.satellites.Count));
                    container.Add(new GpsTimeObservation(referenceTimeStamp, 0));
                }
                this.NewPositioningObservations(this, new PositioningObservationEventArgs(container));
            }

            if (this.hasReferenceStation)
            {
                // A new reference station with random coordinates in [0, 1) is built on every
                // tick, carrying the name stored by WaitForReferenceStation.
                this.NewReferenceStationUpdate(this, new ReferenceStationUpdateEventArgs(new ReferenceStation(new Coordinates(Rnd.NextDouble(), Rnd.NextDouble(), Rnd.NextDouble()), this.refname, 1508, Rnd.NextDouble(), (AdvancedBaseData)null)));
            }

            if (this.hasTiltSensor)
            {
                this.NewTiltValues(this, new TiltValuesChangedEventArgs(this.GenerateTiltValues()));
            }

            if (this.hasSatellites)
            {
                // simTick starts at zero, so the very first tick already emits a satellite list
                // and also runs the activity step.
                if (simTick % SATELLITE_TICKS == 0)
                {
                    var satelliteContainer = new SatelliteContainer();
                    foreach (Satellite sat in this.satellites)
                    {
                        // Elevation is in radians, so the default 10° limit becomes about 0.1745
                        // rad. Satellites below it are skipped whatever their type.
                        if (sat.Elevation < this.currentMinElevation * Math.PI / 180) continue;

                        // OmniSTAR and Sbas satellites pass regardless of the tracking flags,
                        // while the other five types need their flag set.
                        if ((sat.SatelliteType == SatelliteType.GalileoPRN && this.isTrackGalileo)
                            || (sat.SatelliteType == SatelliteType.GLONASS && this.isTrackGlonass)
                            || (sat.SatelliteType == SatelliteType.GPS && this.isTrackGPS)
                            || (sat.SatelliteType == SatelliteType.Beidou && this.isTrackBeiDou)
                            || (sat.SatelliteType == SatelliteType.QZSS && this.isTrackQzss)
                            || sat.SatelliteType == SatelliteType.OmniSTAR
                            || sat.SatelliteType == SatelliteType.Sbas)
                        {
                            // The container holds references to the same Satellite objects, so
                            // later azimuth or enable changes on them are visible through an event
                            // already raised.
                            satelliteContainer.Add(sat);
                        }
                    }
                    this.NewSatelliteValues(this, new SatelliteUpdateEventArgs(satelliteContainer));
                }

                if (simTick % ACTIVITY_TICKS == 0)
                {
                    this.CalcRandomeSatellitesActivity();

                    foreach (var sat in this.satellites)
                    {
                        // A satellite counts as ignored when any entry in ignoredSatellites
                        // matches both its number and its type. Changes made through
                        // SetSatelliteEnabled therefore take effect only on the next activity
                        // tick.
                        if (this.ignoredSatellites.Count(s => s.Number== sat.Number && s.SatelliteType==sat.SatelliteType) == 0)
                        {
                            sat.Enabled = true;
                        }
                        else sat.Enabled = false;
                        // Each activity tick nudges the azimuth forward by less than 0.01 rad.
                        sat.Azimuth = sat.Azimuth + Rnd.NextDouble() / 100;
                    }
                }

                foreach (var sat in this.satellites)
                {
                    // This wraps the azimuth back to zero once it passes roughly 2π. It is checked
                    // on every tick, not just on activity ticks.
                    if (sat.Azimuth > 6.28)
                        sat.Azimuth = 0f;
                }
            }

            // simTick is static, so every MockSimulator instance advances and reads the same
            // counter.
            simTick++;
        }

        #endregion MockSimulatorBase overrides

        #region Internal methods

        public int GetAntennaTypeLastSet()
        {
            return this.antennaID;
        }

        public int GetInternalAntennaType()
        {
            return 90;
        }

        public string GetAntennaSnLastSet()
        {
            return this.antennaSn;
        }

        public string GetInternalAntennaSn()
        {
            return "12345678";
        }

        /// <summary>
        /// Only the antenna state goes back to defaults. Positioning, satellite, tilt and
        /// reference-station flags keep their values.
        /// </summary>
        public void Reset()
        {
            //Reset antenna settings.
            this.antennaID = 0;
            this.antennaSn = String.Empty;
            this.antennaHeight = new AntennaHeightConfiguration(0.0, MeasurementMethod.SlantHeight);
            this.internalAntennaHeight = new AntennaHeightConfiguration(0.0, MeasurementMethod.SlantHeight);
        }

        internal void SetInternalAntennaHeight(AntennaHeightConfiguration antennaHeight)
        {
            this.internalAntennaHeight = antennaHeight;
        }

        internal void SetAntennaHeight(AntennaHeightConfiguration antennaHeight)
        {
            this.antennaHeight = antennaHeight;
        }

        /// <summary>
        /// The antenna id is stored even when the serial is null or empty; in that case the
        /// previous serial is kept.
        /// </summary>
        internal void SetAntennaInfo(int newAntennaID, string newAntennaSn)
        {
            this.antennaID = newAntennaID;

            if (String.IsNullOrEmpty(newAntennaSn))
                return;

            if (newAntennaSn.Length > 8)
            {
                // Only the last eight characters are kept. For example, "ABC123456789" (12
                // characters) becomes Substring(4, 8) = "23456789".
                this.antennaSn = newAntennaSn.Substring(newAntennaSn.Length - 8, 8);
            }
            else
            {
                this.antennaSn = newAntennaSn;
            }
        }

        public event EventHandler<TiltValuesChangedEventArgs> NewTiltValues;

        public event EventHandler<ElectronicBubbleStateChangedEventArgs> NewElectronicBubbleState;

        /// <summary>
        /// Waits for the base timeout before turning on tilt emission, so tilt values start only
        /// after the delay.
        /// </summary>
        internal void StartTiltCalibration()
        {
            // A new calibration forgets the cancel of an earlier one.
            this.isTiltCalibrationCanceled = false;
            MockSimulatorBase.WaitTimeOut(200);
            this.hasTiltSensor = true;
        }

        internal void CompleteTiltCalibration(int hoursLimit)
        {
            MockSimulatorBase.WaitTimeOut(200);

            // A cancel request that arrives between StartTiltCalibration and this point makes the
            // whole calibration fail here, after the delay.
            if (this.isTiltCalibrationCanceled) throw new OperationCanceledException("Tilt calibration has been canceled.");

            this.NewElectronicBubbleState.Invoke(this, new ElectronicBubbleStateChangedEventArgs(MotionSensorState.Ok));
        }

        /// <summary>
        /// Clearing the flag before waiting stops tilt values on the very next tick rather than
        /// after the delay.
        /// </summary>
        internal void StopTiltCalibration()
        {
            this.hasTiltSensor = false;
            MockSimulatorBase.WaitTimeOut(200);
        }

        internal void CancelTiltCalibration()
        {
            this.CancelCalTiltRequest();
        }

        internal void SetHoursLimit(int hours)
        {
            this.calibrationHours = hours;
        }

        internal int GetHoursLimit()
        {
            return this.calibrationHours;
        }

        internal DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }

        void CancelCalTiltRequest()
        {
            this.isTiltCalibrationCanceled = true;
        }

        TiltValues GenerateTiltValues()
        {
            // X and Y are each independent values in [0, 1).
            return new TiltValues
            {
                X = Rnd.NextDouble(),
                Y = Rnd.NextDouble()
            };
        }

        internal TiltValues CreateTiltValues()
        {
            return new TiltValues
            {
                X = Rnd.NextDouble(),
                Y = Rnd.NextDouble()
            };
        }

        /// <summary>
        /// Accepts either an initpos code or one exact literal code. Any other string raises
        /// SsiException, and null raises ArgumentNullException.
        /// </summary>
        internal void ApplyOptionCode(string code)
        {
            if (code == null) throw new ArgumentNullException("code");
            // Matches text such as "initpos:47.1,8.5,430;". Only the first match is used, and the
            // three numbers are parsed invariantly as latitude, longitude and height, replacing
            // the home coordinate.
            MatchCollection matches = Regex.Matches(code, @"initpos:([-+]?[0-9]*\.?[0-9]+),([-+]?[0-9]*\.?[0-9]+),([-+]?[0-9]*\.?[0-9]+);");
            if (matches.Count > 0)
            {
                var lat = double.Parse(matches[0].Groups[1].Value, CultureInfo.InvariantCulture);
                var lon = double.Parse(matches[0].Groups[2].Value, CultureInfo.InvariantCulture);
                var hgt = double.Parse(matches[0].Groups[3].Value, CultureInfo.InvariantCulture);
                this.coordinate = new Coordinates(lat, lon, hgt);
                return;
            }
            if ("{696C365F-3536-4538-A802-65AA0AF180CA}" == code) return;
            
            throw new SsiException("Option code unknown.", 1508);
        }

        public event EventHandler<PositioningObservationEventArgs> NewPositioningObservations;

        /// <summary>
        /// Waiting before the flag is set delays the first positioning event by at least the
        /// timeout.
        /// </summary>
        public void StartPositioning()
        {
            MockSimulatorBase.WaitTimeOut(500);
            this.hasPosition = true;
        }

        /// <summary>
        /// Clearing the flag first means no positioning events are raised during the wait that
        /// follows.
        /// </summary>
        public void StopPositioning()
        {
            this.hasPosition = false;
            MockSimulatorBase.WaitTimeOut(500);
        }

        protected Coordinates GetRandomizedCoordinates()
        {
            // The sign flips on every call, starting from −1 so the first call uses +1. Successive
            // coordinates therefore alternate on opposite sides of the home position.
            this.randomizer = this.randomizer > 0 ? -1 : +1;
            // Latitude and longitude move by up to 0.00034 and height by up to 1. For example,
            // with sign −1 and a draw of 0.5 on each call, height becomes Height − 0.5.
            return new Coordinates(coordinate.Latitude + randomizer * this.Random(Rnd, 0, 0.00034), coordinate.Longitude + randomizer * this.Random(Rnd, 0, 0.00034), coordinate.Height + randomizer * this.Random(Rnd, 0, 1));
        }

        private double Random(Random random, double min, double max)
        {
            // Scales NextDouble from [0, 1) linearly into [min, max). For example, 0.25 with min
            // 0.5 and max 2.5 gives 1.0.
            return (min + ((random.NextDouble()) * (max - min)));
        }

        protected DilutionOfPrecisionObservation GetRandomizedDilutionofPrecision()
        {
            // All three dilution values are drawn independently from [0.05, 0.5).
            return new DilutionOfPrecisionObservation(this.Random(Rnd, 0.05, 0.5), this.Random(Rnd, 0.05, 0.5), this.Random(Rnd, 0.05, 0.5));
        }

        /// <summary>
        /// Blocks for about one second in ten 100 ms slices. If ReleaseWaitHandle signals during
        /// that time, the method throws; otherwise it stores the name and enables reference-station
        /// and fixed-solution output.
        /// </summary>
        internal void WaitForReferenceStation(string refname)
        {
            byte r = 10;
            // The event is cleared first so that a signal left over from an earlier release does
            // not cancel this wait at once.
            this.doneScreenLock.Reset();
            // With r starting at 10, the post-decrement test runs the loop body exactly ten times.
            while (r-- != 0)
            {
                if (this.doneScreenLock.WaitOne(100, false))
                    throw new OperationCanceledException("Cancelled by user.");
            }

            this.refname = refname;
            this.hasReferenceStation = true;
            this.hasFixedSolution = true;
        }

        internal void ResetReferenceStation()
        {
            this.hasReferenceStation = false;
            this.hasFixedSolution = false;
            MockSimulatorBase.WaitTimeOut(200);
        }

        internal void ReleaseWaitHandle()
        {
            // Once a reference station has been established, a release does nothing and fixed
            // output continues.
            if (this.hasReferenceStation)
                return;

            this.doneScreenLock.Set();
            this.hasReferenceStation = false;
            this.hasFixedSolution = false;
        }

        public event EventHandler<ReferenceStationUpdateEventArgs> NewReferenceStationUpdate;

        public event EventHandler<SatelliteUpdateEventArgs> NewSatelliteValues;

        /// <summary>
        /// The elevation is expected in degrees, as the tick converts it. The parameter order puts
        /// BeiDou before QZSS, and the assignments follow that order.
        /// </summary>
        internal void SetSatelliteFilter(double elevation, bool trackGPS, bool trackGlonass, bool trackGalieo, bool trackBeiDou, bool trackQZSS)
        {
            this.currentMinElevation = elevation;
            this.isTrackGPS = trackGPS;
            this.isTrackGlonass = trackGlonass;
            this.isTrackGalileo = trackGalieo;
            this.isTrackQzss = trackQZSS;
            this.isTrackBeiDou = trackBeiDou;
        }

        internal void GetSatelliteFilter(out double minElevation, out double maxPdop, out bool trackGPS, out bool trackGlonass, out bool trackGalileo, out bool trackBeiDou, out bool trackQZSS)
        {
            minElevation = this.currentMinElevation;
            trackGPS = this.isTrackGPS;
            trackGlonass = this.isTrackGlonass;
            trackGalileo = this.isTrackGalileo;
            // The maximum PDOP is not stored anywhere and is always reported as 5.0.
            maxPdop = 5.0;
            trackQZSS = this.isTrackQzss;
            trackBeiDou = this.isTrackBeiDou;
        }

        internal void EndSatelliteSuspension()
        {
            MockSimulatorBase.WaitTimeOut(200);
            this.hasSatellites = true;
        }

        /// <summary>
        /// Clearing the flag before the wait stops satellite events and activity changes on the
        /// next tick.
        /// </summary>
        internal void SuspendSatelliteUpdates()
        {
            this.hasSatellites = false;
            MockSimulatorBase.WaitTimeOut(200);
        }

        public event EventHandler<SatelliteUpdateEventArgs> SatellitesUpdate;
        protected void OnSatellitesUpdate(ISatelliteContainer container)
        {
            if (this.SatellitesUpdate != null)
                this.SatellitesUpdate(this, new SatelliteUpdateEventArgs(container));
        }

        /// <summary>
        /// Disabling appends the satellite even if it is already listed, while enabling removes
        /// every entry with the same type and number. One enable therefore undoes any number of
        /// disables.
        /// </summary>
        internal void SetSatelliteEnabled(ISatellite satellite, bool enabled)
        {
            if (!enabled)
            {
                this.ignoredSatellites.Add(satellite);
                return;
            }
            this.ignoredSatellites.RemoveAll(s => s.SatelliteType == satellite.SatelliteType && s.Number == satellite.Number);
        }

        /// <summary>
        /// Create the 10 initial satellites positions
        /// </summary>
        private void CreateSatellites()
        {
            this.satellites = new List<Satellite>();

            var satellitesListColumn = 0;
            while (satellitesListColumn < NUM_SATELLITES)
            {
                // Only the enum values 0–3 are drawn. A type not listed in the switch keeps the
                // default character 'G'.
                var satType = (SatelliteType)this.Rnd.Next(0, 4);
                char sortType = 'G';
                switch (satType)
                {
                    case SatelliteType.GPS: sortType = 'G'; break;
                    case SatelliteType.Sbas: sortType = 'S'; break;
                    case SatelliteType.GLONASS: sortType = 'R'; break;
                    case SatelliteType.OmniSTAR: sortType = 'O'; break;
                    case SatelliteType.GalileoPRN: sortType = 'E'; break;
                }

                this.satellites.Add(new Satellite
                {
                    Elevation = (this.Rnd.Next(0, 314) / 100d),
                    Azimuth = (this.Rnd.Next(0, 618) / 100d),
                    Number = this.Rnd.Next(1, 100),
                    Enabled = true,
                    SatelliteType = satType,
                    SatelliteTypeChar = sortType,
                });

                satellitesListColumn++;
            }
        }

        /// <summary>
        /// Randomly adds or removes one tracked satellite
        /// </summary>
        private void CalcRandomeSatellitesActivity()
        {
            // A single draw decides the step: below 0.2 one satellite is added, above 0.8 one is
            // removed, and in between nothing changes.
            double rnd = this.Rnd.NextDouble();
            // randomize number of tracking satellites raising it
            if (rnd < 0.2)
            {
                var satType = (SatelliteType)this.Rnd.Next(0, 4);
                char sortType = 'G';
                switch (satType)
                {
                    case SatelliteType.GPS: sortType = 'G'; break;
                    case SatelliteType.Sbas: sortType = 'S'; break;
                    case SatelliteType.GLONASS: sortType = 'R'; break;
                    case SatelliteType.OmniSTAR: sortType = 'O'; break;
                    case SatelliteType.GalileoPRN: sortType = 'E'; break;
                }

                this.satellites.Add(new Satellite
                {
                    Elevation = (this.Rnd.Next(0, 314) / 100d),
                    Azimuth = (this.Rnd.Next(0, 618) / 100d),
                    Number = this.Rnd.Next(1, 100),
                    Enabled = true,
                    SatelliteType = satType,
                    SatelliteTypeChar = sortType,
                });
            }
            // randomize number of tracking satellites from removing for the min 
            if (rnd > 0.8 && this.satellites.Count > 1)
            {
                // This always removes the element at index 1, so it waits for at least two
                // satellites.
                this.satellites.RemoveRange(1, 1);
            }
        }

        public AntennaHeightConfiguration GetInternalAntennaHeight()
        {
            return this.internalAntennaHeight;
        }

        public AntennaHeightConfiguration GetAntennaHeight()
        {
            return this.antennaHeight;
        }

        #endregion Internal methods

        #region Properties

        private Coordinates coordinate;
        private bool hasPosition;
        private bool hasTiltSensor;
        private bool hasSatellites;
        private bool hasReferenceStation;
        private bool hasFixedSolution;

        private double currentMinElevation;
        private bool isTrackGPS;
        private bool isTrackGlonass;
        private bool isTrackGalileo;
        private bool isTrackBeiDou;
        private bool isTrackQzss;

        /// <summary>
        /// The list is replaced only in CreateSatellites, and CalcRandomeSatellitesActivity grows
        /// or shrinks it afterwards, so its size drifts from the initial ten.
        /// </summary>
        private List<Satellite> satellites;
        private readonly List<ISatellite> ignoredSatellites;
        private const int NUM_SATELLITES = 10;
        /// <summary>
        /// This counter is shared across all instances and is never reset, so tick phases depend on
        /// every simulator created in the process.
        /// </summary>
        private static int simTick;

        private const int SATELLITE_TICKS = 5;
        private const int ACTIVITY_TICKS = 20;

        //This values are track when sending the command from ACSSI use the Get methods to know wich value is used;
        private int antennaID;
        private string antennaSn;

        // TILT CALIBRATION
        private bool isTiltCalibrationCanceled;
        private int calibrationHours;

        // REFERENCE STATION
        private string refname;

        private AntennaHeightConfiguration internalAntennaHeight;
        private AntennaHeightConfiguration antennaHeight;

        /// <summary>
        /// The initial −1 makes the first randomized coordinate use a positive offset.
        /// </summary>
        private int randomizer = -1;
        /// <summary>
        /// Signaled by ReleaseWaitHandle to abort WaitForReferenceStation. It stays set until the
        /// next wait resets it.
        /// </summary>
        private ManualResetEvent doneScreenLock = new ManualResetEvent(false);

        #endregion Properties

        #region Internal struct

        /// <summary>
        /// Collects the satellites that pass the filter for one satellite event and exposes them in
        /// insertion order through Satellites.
        /// </summary>
        public class SatelliteContainer : ISatelliteContainer
        {
            private readonly List<ISatellite> satellites = new List<ISatellite>();

            public void Add(ISatellite satellite)
            {
                satellites.Add(satellite);
            }

            public IEnumerable<ISatellite> Satellites { get { return this.satellites; } }
        }

        #endregion Internal struct
    }
}
