using TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

// Runs the Agent install preflight on an ETC root and prints the result: "ready" when the Agent can be
// installed there, "blocked" with the reason otherwise.
if (args.Length != 1) { Console.Error.WriteLine("usage: mono AgentMaintenanceExample.exe <etc-root>"); return 2; }
var etcRoot = Path.GetFullPath(args[0]);
var service = new AgentMaintenanceService(new WindowsAgentMaintenanceRuntime());
// The suite keeps its Agent receipt in its own state directory; before the suite owns the Agent there is
// none, and an empty path stands in for the directory the installer would create.
var stateRoot = service.DiscoverOwnedStateDirectory(etcRoot) ?? Path.Combine(Path.GetTempPath(), "agent-state-" + Guid.NewGuid().ToString("N"));
var result = service.Preflight(etcRoot, stateRoot);
Console.WriteLine($"preflight of {etcRoot}: {result.State}");
Console.WriteLine($"  installed={result.Installed} owned={result.Owned} message: {result.Message}");
if (!OperatingSystem.IsWindows())
    Console.WriteLine("  stopped in WindowsAgentMaintenanceRuntime.Capture: the Agent's state is read from the Task Scheduler and " +
        "the firewall (COM), Win32_Process (WMI) and the Run keys, which only Windows has");
return result.State == "ready" ? 0 : 1;
