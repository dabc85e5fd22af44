namespace PointManVS.db
{
    /// <summary>
    /// Receives the correction data an NtripClient reads, in the format the mount point names, or
    /// null with one of the NtripClient.NTRIP_ERR_* codes.
    /// </summary>
    public delegate void NtripClient_OnCorrectionData(byte[] aData, string szFormat, int nError);
}
