namespace PointManVS.db
{
    /// <summary>
    /// Receives GPS status events from a LocationManager.
    /// </summary>
    public interface GpsStatus_Listener
    {
        void onGpsStatusChanged(int nEvent);
    }
}
