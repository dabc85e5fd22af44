/*
 * Adapts the sensor's satellite events to the satellite base class. The constructor subscribes to
 * NewSatelliteValues on the sensor's e member, and each update's satellite container is passed on
 * only while the streaming state is On. StartSatelliteStreaming sets Off, calls e, then sets On;
 * StopSatelliteStreaming sets Stopping, calls e, then sets Closing, so updates stop flowing as
 * soon as a stop begins. Only GPS is listed as a satellite type; masks, per-satellite enabling and
 * tracking reset are not offered.
 */
namespace Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android.Features
{
    using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
    using Brimeto.Ssi.Interfaces;
    using Brimeto.Ssi.Interfaces.Gnss.Satellites;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class SsiSatellites : SsiSatellitesBase
    {
        private readonly Sensor sensor;

        public SsiSatellites(Sensor sensor)
        {
            this.sensor = sensor;
            this.sensor.e.NewSatelliteValues += new EventHandler<SatelliteUpdateEventArgs>(this.HandleNewSatelliteValues);
        }

        public override IEnumerable<SatelliteMaskParameterType> ListSupportedSatelliteMaskParameterTypes()
        {
            yield break;
        }

        public override ISatelliteMaskParameter CreateSatelliteMaskParameter(SatelliteMaskParameterType satelliteMaskParameterType)
        {
            throw new NotImplementedException("Satellite mask not supported.");
        }

        public override SatelliteMask GetSatelliteMask()
        {
            // Returns a mask with no parameters instead of throwing, so reading the mask succeeds
            // even though setting one throws.
            return new SatelliteMask(System.Linq.Enumerable.Empty<ISatelliteMaskParameter>());
        }

        public override void SetSatelliteMask(SatelliteMask satelliteMask)
        {
            throw new NotImplementedException("Satellite mask not supported.");
        }

        public override void StartSatelliteStreaming()
        {
            base.CurrentStreamingState = StreamingState.Off;
            this.sensor.e.StartSatelliteStreaming();
            base.CurrentStreamingState = StreamingState.On;
        }

        public override void StopSatelliteStreaming()
        {
            base.CurrentStreamingState = StreamingState.Stopping;
            this.sensor.e.StopSatelliteStreaming();
            // The state ends at Closing rather than Off; a later StartSatelliteStreaming sets Off
            // first anyway.
            base.CurrentStreamingState = StreamingState.Closing;
        }

        public override void SetSatelliteEnabled(ISatellite satellite, bool enabled)
        {
            throw new NotImplementedException("Enable/Disable of Satellites is not supported.");
        }

        public override IEnumerable<SatelliteType> ListSupportedSatelliteTypes()
        {
            yield return SatelliteType.Gps;
        }

        public override void ResetSatelliteTracking()
        {
            // Throws OperationNotSupportedException, unlike the NotImplementedException used by
            // the mask and enable methods.
            throw new OperationNotSupportedException("ResetSatelliteTracking is not supported");
        }

        private void HandleNewSatelliteValues(object sender, SatelliteUpdateEventArgs e)
        {
            if (base.CurrentStreamingState == StreamingState.On)
            {
                base.OnSatellitesUpdate(e.SatelliteContainer);
            }
        }
    }
}
