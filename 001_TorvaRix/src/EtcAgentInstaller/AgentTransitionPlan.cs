/*
 * Bundles one transition's mode, paths, source image, original machine state and payload hash.
 */
namespace TorvaRix.EtcAgentInstaller;

public sealed record AgentTransitionPlan(
    AgentInstallMode Mode,
    string DataRoot,
    string AgentDirectory,
    string Target,
    string Marker,
    AgentImage Source,
    AgentMachineState Original,
    string PayloadSha256)
{
    /// <summary>
    /// Defaults to false and can be set only through an object initializer or a with expression.
    /// </summary>
    public bool ExecutableOnly { get; init; }
}
