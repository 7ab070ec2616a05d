/*
 * Complete requires state "saved", at least one server, and every server succeeding.
 */
namespace TorvaRix.EtcEngine;

public sealed record SyncReport(
    string Revision,
    string State,
    string Message,
    List<ServerResult> Servers)
{
    public bool Complete => State == "saved" && Servers.Count > 0 && Servers.All(x => x.Success);
}
