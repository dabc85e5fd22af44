using PointManVS.model;

namespace PointManVS.db
{
    /// <summary>
    /// Receives fixes and provider changes from a LocationManager or an external receiver. A null
    /// location means the fix was lost.
    /// </summary>
    public interface LocationListener
    {
        void onLocationChanged(LocationEx oLocation);
        void onStatusChanged(string szProvider, int nStatus, object oExtras);
        void onProviderEnabled(string szProvider);
        void onProviderDisabled(string szProvider);
    }
}
