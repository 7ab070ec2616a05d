/*
 * Describes one node's outcome for a store update attempt. Validate checks every field and returns
 * the same instance, so a caller can validate inline.
 */
namespace VELVEVIO.Shared.Updates;
public sealed record StoreUpdateNodeResult(
 StoreUpdateIdentity Identity,string NodeId,string AttemptId,StoreUpdateOutcome Outcome,UpdatePhase Phase,
 string ReasonCode,DateTimeOffset RecordedAtUtc)
{
 public StoreUpdateNodeResult Validate()
 {
  ArgumentNullException.ThrowIfNull(Identity); Identity.Validate();
  // NodeId, AttemptId and ReasonCode must each be non-blank, at most 256 characters and free of
  // control characters. One message covers all three.
  foreach(var value in new[]{NodeId,AttemptId,ReasonCode}) if(string.IsNullOrWhiteSpace(value)||value.Length>256||value.Any(char.IsControl)) throw new ArgumentException("Result fields must contain 1-256 non-control characters.");
  if(!Enum.IsDefined(Outcome)||!Enum.IsDefined(Phase)||RecordedAtUtc==default) throw new ArgumentException("Result outcome, phase and timestamp are required.");
  // A Succeeded outcome is accepted only together with the Completed phase.
  if(Outcome==StoreUpdateOutcome.Succeeded&&Phase!=UpdatePhase.Completed) throw new ArgumentException("Success requires completed adoption and health checks in the adapter.");
  return this;
 }
}
