using PointManVS.model;

namespace PointManVS.db
{
    /// <summary>
    /// Receives the fixes GpsReader forwards. A null location means the fix was lost.
    /// </summary>
    public interface GpsReaderListener
    {
        void onUpdateGPS(LocationEx oLocation);
    }
}
