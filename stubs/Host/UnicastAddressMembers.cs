// Stands in for UnicastIPAddressInformation.PrefixLength and .DuplicateAddressDetectionState, which Mono on
// Linux does not implement (NotImplementedException). On Windows the host's values are returned; under Mono
// the prefix length is counted from IPv4Mask, and the address state, which Linux does not report here, is "Unknown".
namespace System.Net.NetworkInformation;

internal static class UnicastAddressMembers
{
    extension(UnicastIPAddressInformation address)
    {
        public int HostPrefixLength
        {
            get
            {
                try { return address.PrefixLength; }
                catch (NotImplementedException)
                {
                    var bits = 0;
                    foreach (var part in address.IPv4Mask.GetAddressBytes())
                        for (var b = part; b != 0; b <<= 1) bits += (b & 0x80) != 0 ? 1 : 0;
                    return bits;
                }
            }
        }

        public string HostAddressState
        {
            get
            {
                try { return address.DuplicateAddressDetectionState.ToString(); }
                catch (NotImplementedException) { return "Unknown"; }
            }
        }
    }
}
