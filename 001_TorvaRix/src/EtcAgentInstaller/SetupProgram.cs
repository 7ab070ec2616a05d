namespace TorvaRix.EtcAgentInstaller;

/// <summary>
/// ETCAgentSetup.exe: installs or updates the agent (started by part 003's InvokeSetup).
/// </summary>
static class SetupProgram
{
    [STAThread]
    internal static int Main(string[] args) => 64;
}
