using PointManVS.model;

namespace PointManVS.db
{
    /// <summary>
    /// Receives the source table an NtripClient reads, or null with one of the
    /// NtripClient.NTRIP_ERR_* codes.
    /// </summary>
    public delegate void NtripClient_OnSourceTable(NtripSourceTable oTable, int nError);
}
