namespace TorvaRix.EtcAgent;

/// <summary>
/// ETCAgent.exe: the store server agent.
/// </summary>
static class AgentProgram
{
    /// <summary>Exit code for arguments the agent does not know (EX_USAGE).</summary>
    internal const int UsageError = 64;

    [STAThread]
    internal static int Main(string[] args) => UsageError;
}
