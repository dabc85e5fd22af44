// Stand-in for the Brimeto SSI sensor SDK (the maker's; served nowhere): the NTRIP client's source
// table description (Brimeto.Ssi.NtripClient.Describe).
namespace Brimeto.Ssi.NtripClient.Describe
{
    /// <summary>
    /// Authentication a caster asks for on a stream.
    /// </summary>
    public enum ENtripAuthType
    {
        None,
        Basic,
        Digest
    }
}
