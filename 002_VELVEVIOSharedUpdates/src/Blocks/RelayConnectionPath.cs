/*
 * Six named routes a relay connection can take, from Lan to Origin.
 */
namespace VELVEVIO.Shared.Updates.Blocks;
public enum RelayConnectionPath{Lan,ExistingVpn,DirectHttps,IceDirect,ApprovedRelay,Origin}
