/*
 * Starts a LocalServer on loopback for tests. It creates a temp root and makes the TLS certificate
 * under its security directory. It then pins the node to that fingerprint and a free port,
 * optionally sets a password, and runs the server until the server logs a LAN_LISTEN line. Dispose
 * cancels the run and waits for it to end.
 */
using System.Net;
using System.Net.Sockets;
using TorvaRix.EtcEngine;

namespace TorvaRix.Tests.Engine;

/// <summary>A LocalServer on 127.0.0.1 with its own ETC root, security directory and TLS certificate.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Starts completed, so Dispose has a task to wait on even before the server runs.
    /// </summary>
    private Task run = Task.CompletedTask;
    public string Root { get; } = EngineTemp.Directory();
    public string Security => Path.Combine(Root, "management-security");
    public ServerNode Node { get; private set; } = null!;
    public SettingsStore Store { get; private set; } = null!;

    public static async Task<LoopbackServer> StartAsync(string serverId, string? password)
    {
        var server = new LoopbackServer();
        // The certificate is only needed for its fingerprint and is disposed once the node is
        // built.
        using (var certificate = LocalTls.LoadOrCreate(server.Security, allowCreate: true))
            server.Node = new ServerNode(serverId, serverId, [new ConnectionAddress("127.0.0.1", FreePort())], null, LocalTls.Fingerprint(certificate));
        var security = new StoreSecurity(server.Security);
        // With no password the security store stays unconfigured, as for a fresh secondary.
        if (password is not null) security.Initialize(password, []);
        server.Store = new SettingsStore(server.Root, Path.Combine(server.Root, "operations"));
        // Continuations run asynchronously, so completing this from the server's log callback does
        // not run the awaiting start code on that thread.
        var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var local = new LocalServer(server.Store, server.Node.Addresses[0].Port,
            line => { if (line.StartsWith("LAN_LISTEN", StringComparison.Ordinal)) listening.TrySetResult(true); },
            IPAddress.Loopback, () => new PeerIdentity(serverId, serverId, []), security, server.Root);
        server.run = local.RunAsync(server.stop.Token);
        // Waits for whichever comes first: the listen line, the server task ending, or 15 seconds.
        await Task.WhenAny(listening.Task, server.run, Task.Delay(15000));
        // If the listen line never came, awaiting the run surfaces any failure it ended with
        // before the TimeoutException is thrown.
        if (!listening.Task.IsCompleted) { await server.run; throw new TimeoutException("server did not listen"); }
        return server;
    }

    private static int FreePort()
    {
        // Binding port 0 makes the system pick a free port, which is read back and released so the
        // server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    public void Dispose()
    {
        stop.Cancel();
        // Waits up to 20 seconds, and an AggregateException from a cancelled or faulted run is
        // ignored.
        try { run.Wait(TimeSpan.FromSeconds(20)); } catch (AggregateException) { }
    }
}
