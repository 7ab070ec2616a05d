/*
 * Two relay network modes, StoreLan and ApprovedStores, and no others.
 */
namespace VELVEVIO.Shared.Updates.Blocks;
public enum RelayNetworkMode{StoreLan,ApprovedStores}
