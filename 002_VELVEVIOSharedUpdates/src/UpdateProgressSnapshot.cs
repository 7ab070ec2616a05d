/*
 * Carries one progress report for an operation, and Validate enforces its field rules before
 * returning the instance for chaining.
 */
namespace VELVEVIO.Shared.Updates;
public sealed record UpdateProgressSnapshot(
 string OperationId,
 UpdateComponent Component,
 UpdatePhase Phase,
 int? Percent,
 string Detail,
 DateTimeOffset ReportedAtUtc)
{
 public UpdateProgressSnapshot Validate()
 {
  if(string.IsNullOrWhiteSpace(OperationId)) throw new ArgumentException("OperationId is required.",nameof(OperationId));
  // A null Percent passes, so an unknown percentage is allowed. Only values below 0 or above 100
  // are rejected.
  if(Percent is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(Percent));
  if(Detail.Length>2000) throw new ArgumentException("Detail is too long.",nameof(Detail));
  return this;
 }
}
