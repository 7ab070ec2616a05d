using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorvaRix.EtcEngine;
using TorvaRix.UtilitySuiteInstaller.AgentMaintenance;

namespace TorvaRix.EtcAgent;

/// <summary>
/// ETCAgent.exe: the store server agent. Its scheduled task starts it with --server (a bare start of the
/// canonical exe is the same); the updater asks for a start with --start-agent or --ensure-running; the console
/// opens --update-utility elevated with the ETC root as working directory.
/// </summary>
static class AgentProgram
{
    /// <summary>Exit code for arguments the agent does not know (EX_USAGE).</summary>
    internal const int UsageError = 64;

    /// <summary>The server's mutex, which the updater probes and recovery leases.</summary>
    internal const string ServerMutex = @"Global\TorvaRix.ETCAgent.Server";

    [STAThread]
    internal static int Main(string[] args) => Run(args);

    /// <summary>
    /// The executable, the %ProgramData% state folder, the mutex, the stop and the process start are the
    /// machine's unless a test gives its own.
    /// </summary>
    internal static int Run(string[] args, string? executable = null, string? state = null, string serverMutex = ServerMutex,
        CancellationToken stop = default, Func<ProcessStartInfo, Process?>? launch = null)
    {
        executable ??= typeof(AgentProgram).Assembly.Location;
        state ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent");
        // The agent's log sits beside its executable, where the installer keeps ETCAgent.log and ETCAgent.log.1.
        var logPath = Path.Combine(Path.GetDirectoryName(executable)!, "ETCAgent.log");
        Action<string> log = line => UtilityExecutionLog.WriteTo(logPath, line);
        switch (args)
        {
            case ["--server"]:
            case [] when Path.GetFullPath(executable).Equals(Path.GetFullPath(Path.Combine(AgentInstallation.DirectoryPath, "ETCAgent.exe")), StringComparison.OrdinalIgnoreCase):
                return ServerInstanceGate.Run(serverMutex, () => Serve(executable, state, log, stop), log);
            case ["--start-agent" or "--ensure-running"]:
                return Start(executable, args[0] == "--ensure-running", log, launch ?? Process.Start);
            case ["--update-utility", var utility]:
                ApplicationConfiguration.Initialize();
                try { Application.Run(new ManualUtilityUpdateDialog(Environment.CurrentDirectory, utility)); return 0; }
                catch (Exception error) { MessageBox.Show(error.Message, "수동 업데이트 열기 실패"); return 1; }
            default:
                return UsageError;
        }
    }

    private static void Serve(string executable, string state, Action<string> log, CancellationToken stop)
    {
        var root = AgentInstallation.DataRoot(Path.GetDirectoryName(executable)!);
        string sha;
        using (var image = File.OpenRead(executable)) sha = Convert.ToHexString(SHA256.HashData(image));
        // No pause or a pause that expects this image runs; a pause for another image keeps the server down; an
        // unverifiable pause holds it until the record resolves.
        for (string pause; (pause = AgentRecoveryPause.ObserveRecord(Path.Combine(state, "recovery-control", "update-pause.json"), sha)) is not ("none" or "ready-start");)
        {
            log("AGENT_RECOVERY_PAUSE state=" + pause);
            if (pause == "paused" || stop.WaitHandle.WaitOne(5000)) return;
        }
        var security = Path.Combine(state, "management-security");
        StoreSecurity.ProtectDirectory(security);
        // Made on the first start only: an existing certificate, identity or marker is never replaced.
        LocalTls.LoadOrCreate(security, allowCreate: true).Dispose();
        var identityFile = Path.Combine(security, "server-identity.json");
        if (!File.Exists(identityFile))
            CreateNew(identityFile, JsonSerializer.SerializeToUtf8Bytes(new DeviceLegacyIdentity(Guid.NewGuid().ToString("N"),
                DeviceHardwareSignal.Read(), DateTimeOffset.UtcNow.ToString("O")), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // This PC runs the agent, so it is a store server.
        if (!File.Exists(Path.Combine(state, "server.marker"))) CreateNew(Path.Combine(state, "server.marker"), []);
        string serverId;
        using (var identity = JsonDocument.Parse(File.ReadAllBytes(identityFile))) serverId = identity.RootElement.GetProperty("serverId").GetString()!;
        var listening = false;
        using var relay = Relay(state, security, root, serverId, log);
        // Given the root, LocalServer makes its UtilityInstallService and collects the network inventory itself.
        var server = new LocalServer(new SettingsStore(root, Path.Combine(root, "Settings", "Controller", "operations")), NetworkSettings.Load(root).ListenPort,
            line => { listening |= line.StartsWith("LAN_LISTEN ", StringComparison.Ordinal); log(line); },
            identify: () => new PeerIdentity(serverId, Environment.MachineName, ServerTopology.LocalAddresses()),
            security: new StoreSecurity(security), etcRoot: root, relayProvider: relay?.Provider);
        var run = server.RunAsync(stop);
        // RunAsync logs LAN_LISTEN once its listener has started, before it first waits.
        if (listening) WriteReady(Path.Combine(state, "server-ready.json"), executable, root, security, log);
        var relaying = relay?.RunAsync(log, stop) ?? Task.CompletedTask;
        try { run.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        relaying.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The ordered LAN relay of a PC registered centrally: its worker polls the relay control API with the device
    /// credential, seeds the first node from central's blocks and prefetches later nodes from the preceding server; its
    /// provider serves the blocks on the LAN port. This server's relay address is its own roster entry's, and a route
    /// is taken only between servers of the saved roster. Null without a registration; a registration the relay can't
    /// be built from (e.g. this server not yet in the roster) is logged and the server runs without it.
    /// </summary>
    private static RelayPrefetchWorker? Relay(string state, string security, string root, string serverId, Action<string> log)
    {
        string registration = Path.Combine(state, "central-agent.json"), pin = Path.Combine(state, "transfer-authority-pin.json");
        if (!File.Exists(registration) || !File.Exists(pin)) return null;
        try
        {
            using var agent = JsonDocument.Parse(MachineCredentialFile.Read(registration));
            string Field(string name) => agent.RootElement.GetProperty(name).GetString()!;
            var secret = ProtectedData.Unprotect(Convert.FromBase64String(Field("ProtectedDeviceCredential")), null, DataProtectionScope.LocalMachine);
            string credential;
            try { credential = Encoding.UTF8.GetString(secret); } finally { CryptographicOperations.ZeroMemory(secret); }
            var api = InstallerOutcomeReporting.ExistingApiBase(state);
            // RelayControlClient's paths are relative, so the client carries the registered API base.
            var central = UtilityBlockTransport.FromExistingCredential(new AuthenticationHeaderValue("Bearer", credential)).Client;
            central.BaseAddress = api;
            var certificate = LocalTls.LoadExisting(security);
            static string Url(ConnectionAddress address) => new Uri($"https://{address.Key}/api/v1/etc-relay/").AbsoluteUri;
            var local = new RelayNode(Field("OrganizationId"), serverId, Field("DeviceId"), null, "",
                Url(ServerTopology.Candidates(NetworkSettings.Load(root).Targets.Single(node => node.ServerId == serverId)).First()), LocalTls.Fingerprint(certificate)!);
            // A roster server, pinned by its certificate, at one of its allowed addresses.
            bool Rostered(RelayNode node) => NetworkSettings.Load(root).Targets.Any(n => n.ServerId == node.ServerId &&
                string.Equals(n.CertificateSha256, node.CertificateSha256, StringComparison.OrdinalIgnoreCase) && n.Addresses.Any(a => a.Allowed && Url(a) == node.SourceUrl));
            log($"RELAY_HOST source={local.SourceUrl} device={local.DeviceId}");
            return new RelayPrefetchWorker(new RelayControlClient(central), UtilityTransferClient.LoadPinnedTrust(pin)!, local, certificate, Path.Combine(state, "ordered-relay"),
                centralOrigin: api, bootstrapBlock: (bootstrap, index, ct) => RelayControlClient.ReadOriginBlockAsync(central, bootstrap, index, ct),
                routePolicy: route => Rostered(route.Source) && Rostered(route.Recipient));
        }
        catch (Exception error)
        {
            log($"RELAY_HOST_UNAVAILABLE type={error.GetType().Name} detail={error.Message}");
            return null;
        }
    }

    /// <summary>The schema-2 startup attestation that AgentStartupReadiness reads.</summary>
    private static void WriteReady(string path, string executable, string root, string security, Action<string> log)
    {
        using var self = Process.GetCurrentProcess();
        var readiness = Readiness(security);
        SettingsStore.AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 2, pid = self.Id, executable, startedAt = new DateTimeOffset(self.HostStartTime.ToUniversalTime()).ToString("O"),
            etcRoot = root, readiness = readiness.Readiness, operationalReady = readiness.OperationalReady,
            registrationState = readiness.RegistrationState, reasonCode = readiness.ReasonCode
        }));
        log($"SERVER_READY readiness={readiness.Readiness} registration={readiness.RegistrationState} reason={readiness.ReasonCode}");
    }

    /// <summary>
    /// The device binding's own assessment. A server with only its legacy identity stands where a candidate
    /// binding with legacy compatibility stands; a binding that cannot be read is diagnostic only, with its code.
    /// </summary>
    internal static DeviceContinuityReadiness Readiness(string security)
    {
        try
        {
            var binding = new DeviceIdentityV2Store(security).Read()?.Data;
            return binding is null
                ? new("legacy-compatible", true, "candidate", "identity-v2-registration-pending")
                : DeviceIdentityV2Store.Assess(binding, DeviceHardwareSignal.Read(), DateTimeOffset.UtcNow);
        }
        catch (DeviceContinuityException error)
        {
            return new("diagnostic-only", false, error.Code.Substring("identity-v2-".Length), error.Code);
        }
    }

    /// <summary>
    /// Moves the bytes into place from a temporary file; a move onto an existing file fails, so one that is
    /// already there is kept.
    /// </summary>
    private static void CreateNew(string path, byte[] bytes)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path); }
        catch (IOException) when (File.Exists(path)) { }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// --start-agent (re)registers the server's task, --ensure-running keeps the one there is; both start the
    /// server through it and return. Without Task Scheduler the server is started directly.
    /// </summary>
    private static int Start(string executable, bool keepRegistration, Action<string> log, Func<ProcessStartInfo, Process?> launch)
    {
        try
        {
            if (OperatingSystem.IsWindows()) WindowsAgentMaintenanceRuntime.StartServerTask(executable, keepRegistration);
            else launch(new ProcessStartInfo(executable, "--server") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable)! })?.Dispose();
            log("AGENT_START_REQUESTED keepRegistration=" + keepRegistration);
            return 0;
        }
        catch (Exception error)
        {
            log($"AGENT_START_FAILED type={error.GetType().Name} detail={error.Message}");
            return 1;
        }
    }
}
