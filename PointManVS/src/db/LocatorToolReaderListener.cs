using PointManVS.model;

namespace PointManVS.db
{
    /// <summary>
    /// Receives the readings of a LocatorToolReader. Null means the reader stopped.
    /// </summary>
    public interface LocatorToolReaderListener
    {
        void onUpdateLocator(LocatorData oData);
    }
}
