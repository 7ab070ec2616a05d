/*
 * Records the result of a relay probe and of one connection attempt, with reason code and elapsed
 * time.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record RelayProbe(bool Connected,bool PeerAuthenticated,string ReasonCode);

public sealed record RelayConnectionAttempt(RelayConnectionPath Path,bool Connected,string ReasonCode,long ElapsedMilliseconds,string? ObservedError=null);
