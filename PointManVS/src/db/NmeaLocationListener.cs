using PointManVS.model;

namespace PointManVS.db
{
    /// <summary>
    /// Receives what NmeaReader makes of NMEA sentences: each fix, and each GGA sentence as it
    /// came in.
    /// </summary>
    public interface NmeaLocationListener
    {
        void onUpdateGPS(LocationEx oLocation);
        void onGGA(string szGGA);
    }
}
