/*
 * Adapts a mock sensor's simulator to the satellite base class. Satellite updates raised by the
 * simulator are forwarded to the base only while the streaming state is Started, which
 * StartSatelliteStreaming and StopSatelliteStreaming switch on and off. Mask reads and writes go
 * through the simulator's satellite filter, mapping its elevation and per-constellation flags to
 * and from mask parameter objects.
 */
using System;
using System.Collections.Generic;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Interfaces;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;

namespace MockGnssDriver
{
    /// <summary>
    /// The streaming state is shared by the two event handlers and the start and stop methods, and
    /// it decides whether simulator updates reach the base class.
    /// </summary>
    internal class SimulatedSatellites : SsiSatellitesBase
    {
        private readonly MockSensor _sensor;

        /// <summary>
        /// Both subscriptions are made here, so updates can arrive as soon as construction ends,
        /// though none are forwarded until streaming starts.
        /// </summary>
        public SimulatedSatellites(MockSensor sensor)
        {
            _sensor = sensor;

            sensor.ConnectionStateChanged += OnConnectionStateChanged;
            sensor.Simulator.NewSatelliteValues += OnNewSatellites;
        }

        #region Event handlers

        /// <summary>
        /// Only the Streaming connection state is acted on; other states leave the streaming state
        /// unchanged.
        /// </summary>
        private void OnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            if (e.ConnectionState == ConnectionState.Streaming)
            {
                CurrentStreamingState = StreamingState.Streaming;
            }
        }

        /// <summary>
        /// The gate checks for Started exactly, so Stopped and Streaming both drop the update.
        /// </summary>
        private void OnNewSatellites(object sender, SatelliteUpdateEventArgs e)
        {
            if (CurrentStreamingState == StreamingState.Started)
            {
                OnSatellitesUpdate(e.SatelliteContainer);
            }
        }

        #endregion
        #region Satellites members

        public override IEnumerable<SatelliteMaskParameterType> ListSupportedSatelliteMaskParameterTypes()
        {
            yield return SatelliteMaskParameterType.MinElevation;
            yield return SatelliteMaskParameterType.TrackGPS;
            yield return SatelliteMaskParameterType.TrackGlonass;
            yield return SatelliteMaskParameterType.TrackGalileo;
            yield return SatelliteMaskParameterType.TrackBeiDou;
            yield return SatelliteMaskParameterType.TrackQZSS;
        }

        /// <summary>
        /// New parameters start at defaults rather than at the simulator's current filter: an
        /// elevation of 10 within the range -10 to 90, and tracking switched on.
        /// </summary>
        public override ISatelliteMaskParameter CreateSatelliteMaskParameter(SatelliteMaskParameterType satelliteMaskParameterType)
        {
            if (!IsSupported(satelliteMaskParameterType))
                throw new ArgumentException("Satellite mask parameter type not supported.", "satellite mask parameter type");

            switch (satelliteMaskParameterType)
            {
                case SatelliteMaskParameterType.MinElevation:
                    return new SatelliteMaskParameterMinElevation(-10, 90) { MinElevation = 10 };
                case SatelliteMaskParameterType.TrackGPS:
                    return new SatelliteMaskParameterTrackGPS { TrackGPS = true };
                case SatelliteMaskParameterType.TrackGlonass:
                    return new SatelliteMaskParameterTrackGlonass { TrackGlonass = true };
                case SatelliteMaskParameterType.TrackGalileo:
                    return new SatelliteMaskParameterTrackGalileo { TrackGalileo = true };
                case SatelliteMaskParameterType.TrackBeiDou:
                    return new SatelliteMaskParameterTrackBeiDou { TrackBeiDou = true };
                case SatelliteMaskParameterType.TrackQZSS:
                    return new SatelliteMaskParameterTrackQZSS { TrackQZSS = true };
                default:
                    return null;
            }
        }

        /// <summary>
        /// The second filter value is discarded, so the returned mask always holds six parameters:
        /// elevation plus five tracking flags.
        /// </summary>
        public override SatelliteMask GetSatelliteMask()
        {
            _sensor.Simulator.GetSatelliteFilter(out double minElevation, out double _, out var trackGPS, out var trackGlonass, out var trackGalileo, out var trackBeiDou, out var trackQZSS);

            var parameters = new List<ISatelliteMaskParameter>();
            parameters.Add(new SatelliteMaskParameterMinElevation(-10, 90) { MinElevation = minElevation });
            parameters.Add(new SatelliteMaskParameterTrackGPS { TrackGPS = trackGPS });
            parameters.Add(new SatelliteMaskParameterTrackGlonass { TrackGlonass = trackGlonass });
            parameters.Add(new SatelliteMaskParameterTrackGalileo { TrackGalileo = trackGalileo });
            parameters.Add(new SatelliteMaskParameterTrackBeiDou { TrackBeiDou = trackBeiDou });
            parameters.Add(new SatelliteMaskParameterTrackQZSS { TrackQZSS = trackQZSS });

            return new SatelliteMask(parameters);
        }

        /// <summary>
        /// The current filter is read first so that any parameter missing from the mask keeps its
        /// value. For example, a mask holding only TrackGPS = false changes GPS tracking and leaves
        /// the elevation and the other four flags as they were.
        /// </summary>
        public override void SetSatelliteMask(SatelliteMask satelliteMask)
        {
            if (satelliteMask == null)
                throw new ArgumentNullException("Satellite Mask");

            _sensor.Simulator.GetSatelliteFilter(out double minElevation, out double _, out var trackGPS, out var trackGlonass, out var trackGalileo, out var trackBeiDou, out var trackQZSS);
            // If a type appears twice, the later one wins. Types not matched by the switch are
            // ignored.
            foreach (var satelliteMaskParameter in satelliteMask.Parameters)
            {
                switch (satelliteMaskParameter.Type)
                {
                    case SatelliteMaskParameterType.MinElevation:
                        // The cast relies on each parameter's Type matching its interface; a
                        // mismatch throws InvalidCastException before the filter is written.
                        minElevation = ((ISatelliteMaskParameterMinElevation)satelliteMaskParameter).MinElevation;
                        break;

                    case SatelliteMaskParameterType.TrackGPS:
                        trackGPS = ((ISatelliteMaskParameterTrackGPS)satelliteMaskParameter).TrackGPS;
                        break;

                    case SatelliteMaskParameterType.TrackGlonass:
                        trackGlonass = ((ISatelliteMaskParameterTrackGlonass)satelliteMaskParameter).TrackGlonass;
                        break;

                    case SatelliteMaskParameterType.TrackGalileo:
                        trackGalileo = ((ISatelliteMaskParameterTrackGalileo)satelliteMaskParameter).TrackGalileo;
                        break;
                    case SatelliteMaskParameterType.TrackBeiDou:
                        trackBeiDou = ((ISatelliteMaskParameterTrackBeiDou)satelliteMaskParameter).TrackBeiDou;
                        break;
                    case SatelliteMaskParameterType.TrackQZSS:
                        trackQZSS = ((ISatelliteMaskParameterTrackQZSS)satelliteMaskParameter).TrackQZSS;
                        break;
                }
            }

            // The filter is written once, after all parameters are applied, so a failing cast
            // leaves the simulator unchanged.
            _sensor.Simulator.SetSatelliteFilter(minElevation, trackGPS, trackGlonass, trackGalileo, trackBeiDou, trackQZSS);
        }

        public override void StartSatelliteStreaming()
        {
            // Sensor errors surface before any state change, so a failed start leaves the
            // streaming state as it was.
            _sensor.ThrowSensorErrors();
            // Holding the state at Stopped while suspension ends makes the handler drop any update
            // that arrives before the state becomes Started.
            CurrentStreamingState = StreamingState.Stopped;
            _sensor.Simulator.EndSatelliteSuspension();
            CurrentStreamingState = StreamingState.Started;
        }

        public override void StopSatelliteStreaming()
        {
            // Only the gate is closed. The simulator keeps raising updates, and the handler
            // discards them.
            CurrentStreamingState = StreamingState.Stopped;
        }

        public override void SetSatelliteEnabled(ISatellite satellite, bool enabled)
        {
            if (satellite == null)
                throw new ArgumentNullException("Satellite");

            _sensor.Simulator.SetSatelliteEnabled(satellite, enabled);
        }

        /// <summary>
        /// Reset only reports pending sensor errors; the simulator's tracking is not touched.
        /// </summary>
        public override void ResetSatelliteTracking()
        {
            _sensor.ThrowSensorErrors();
        }

        /// <summary>
        /// This list includes WAAS and IRNSS, which have no tracking flag among the mask
        /// parameters.
        /// </summary>
        public override IEnumerable<SatelliteType> ListSupportedSatelliteTypes()
        {
            yield return SatelliteType.WAAS;
            yield return SatelliteType.QZSS;
            yield return SatelliteType.Galileo;
            yield return SatelliteType.GPS;
            yield return SatelliteType.BeiDou;
            yield return SatelliteType.IRNSS;
            yield return SatelliteType.Glonass;
        }

        #endregion
    }
}
