namespace PointManVS.model
{
    /// <summary>
    /// Told by GoOfflineReader when a queued GoOfflineRequest has been served.
    /// </summary>
    public interface GoOfflineRequestListener
    {
        void onMapTileRequestComplete(GoOfflineRequest oRequest);
    }
}
