namespace PointManVS.db
{
    /// <summary>
    /// Receives raw NMEA sentences from a LocationManager, with their time stamp.
    /// </summary>
    public interface GpsStatus_NmeaListener
    {
        void onNmeaReceived(long nTime, string szNmea);
    }
}
