namespace PointManVS.ui
{
    /// <summary>
    /// Told by FetchOfflineDataAsync when fetching the offline data has ended.
    /// </summary>
    public interface FetchOfflineDataCallback
    {
        void OnFetchComplete(bool bResult);
    }
}
