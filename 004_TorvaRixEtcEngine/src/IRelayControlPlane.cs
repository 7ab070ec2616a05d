/*
 * Defines the calls a relay node makes to its control plane: polling, member discovery, bootstrap
 * and source-state fetches, and session report posting.
 */
namespace TorvaRix.EtcEngine;
using System.Net.Http.Json;

public interface IRelayControlPlane
{
  Task<RelaySignedEnvelope?> PollAsync(CancellationToken token);
  Task<RelaySignedEnvelope[]?> DiscoverMembersAsync(CancellationToken token);
  Task<RelaySourceState> StateAsync(VerifiedRelay relay,bool sourceSelf,CancellationToken token);
  Task<RelaySignedEnvelope[]> BootstrapAsync(CancellationToken token);
  Task<RelayReportAck> ReportAsync(string session,RelaySourceReport report,CancellationToken token);
}
