using System.Text.Json.Serialization;

namespace TorvaRix.EtcAgentInstaller;

/// <summary>
/// Written by name: the suite maintenance reads "Fresh", "Update" and "AlreadyCurrent" back from
/// the setup's JSON plan and journal.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentInstallMode
{
    Fresh,
    Update,
    Migrate,
    AlreadyCurrent
}
