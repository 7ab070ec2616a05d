/*
 * Tests the installer-outcome reporting path end to end over a loopback HTTP listener. Two
 * outcomes are saved to the outbox, and a machine credential file names the listener as the API.
 * The report worker then flushes them. The listener answers the first request with a body that is
 * not JSON. It then acknowledges each later report with the SHA-256 of the exact bytes it
 * received, so the flush must resend the report that got no acknowledgement. The test checks the
 * worker's exit code and log line, the acknowledgement state on disk, the bearer header and the
 * observation each envelope carried.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorvaRix.EtcAgentUpdater;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Reporting;

public class InstallerOutcomeFlushTests
{
    [Fact]
    public async Task FailedOutcomeIsReportedAndTheWorkerEndsOnceAllAreAcknowledged()
    {
        var stateRoot = ReplyHandler.TempDirectory(); var directory = Directory.CreateDirectory(Path.Combine(stateRoot, "installer-outcomes")).FullName;
        var failed = Guid.NewGuid().ToString("N"); var installed = Guid.NewGuid().ToString("N"); var now = DateTimeOffset.UtcNow;
        InstallerOutcomeOutbox.Save(new InstallerOutcome(failed, "failed", stateRoot, true, now, now, ReasonCode: "IOException"), directory, _ => { });
        InstallerOutcomeOutbox.Save(new InstallerOutcome(installed, "installed", stateRoot, true, now, now, FilesInstalled: true), directory, _ => { });
        // Binding to port 0 lets the OS pick a free loopback port. The probe is then released so
        // HttpListener can take the same port as its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var api = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
        // The credential is protected with DPAPI at machine scope, which is Windows-only. The
        // assertion on the bearer header below shows the reporter sends the unprotected value.
        MachineCredentialFile.Write(Path.Combine(stateRoot, "central-agent.json"), JsonSerializer.Serialize(new { DeviceId = "device-1", ProtectedDeviceCredential = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine)), ApiBaseUrl = api }));
        var observations = new List<UpdateObservation>(); var bearers = new List<string?>();
        using var listener = new HttpListener(); listener.Prefixes.Add(api); listener.Start();
        _ = Task.Run(async () =>
        {
            // Three requests are answered: the first one without an acknowledgement, then one for
            // each outcome, which includes the resend.
            for (var i = 0; i < 3; i++)
            {
                var context = await listener.GetContextAsync();
                // The body is copied before parsing because the acknowledgement hashes the exact
                // bytes that were posted.
                using var copy = new MemoryStream(); context.Request.InputStream.CopyTo(copy); var body = copy.ToArray();
                // The first answer is a success status without an acknowledgement: that report is sent again.
                if (i == 0) { context.Response.Close(Encoding.UTF8.GetBytes("not json"), false); continue; }
                var envelope = JsonSerializer.Deserialize<InstallerReportEnvelope>(body, ReplyHandler.Web)!;
                observations.Add(envelope.Observation); bearers.Add(context.Request.Headers["Authorization"]);
                // The ack echoes the envelope's operation and actor device ids with the hash of
                // the received body. This is the form the flush accepts as an acknowledgement.
                var ack = JsonSerializer.SerializeToUtf8Bytes(new InstallerReportAck(1, true, envelope.OperationId, envelope.ActorDeviceId, ReplyHandler.Sha256(body), DateTimeOffset.UtcNow), ReplyHandler.Web);
                context.Response.ContentLength64 = ack.Length; context.Response.OutputStream.Write(ack, 0, ack.Length); context.Response.Close();
            }
        });

        // The worker's retry callback throws, so any wait for a retry would fail the test. The log
        // collects the worker's summary line.
        var log = new List<string>();

        // The report worker's loop: one flush acknowledges both, so it ends without waiting for a retry.
        var code = await SilentCoreInstall.RunReportWorkerAsync(() => InstallerOutcomeReporting.TryExistingAgentAsync(stateRoot, directory), _ => throw new InvalidOperationException("retry"), log.Add);

        Assert.Equal(0, code);
        // acknowledged=2 held=0 shows both outcomes were confirmed in the single flush, including
        // the one whose first post got no ack.
        Assert.Equal(["INSTALLER_REPORT acknowledged=2 held=0 status=acknowledged"], log);
        Assert.True(InstallerOutcomeReporting.IsAcknowledged(failed, directory) && InstallerOutcomeReporting.IsAcknowledged(installed, directory));
        Assert.All(bearers, bearer => Assert.Equal("Bearer secret", bearer));
        // The embedded observation keeps the outbox schema: a failed outcome is a failed event with a reason.
        foreach (var observation in observations) UpdateObservationReporting.Validate(observation);
        // The failed outcome's IOException reason is not carried into the observation, which
        // reports unknown-error. The installed outcome becomes a finished event with reason none.
        // Sorting makes the check independent of send order.
        Assert.Equal(["failed:unknown-error", "finished:none"], observations.Select(o => o.EventState + ":" + o.ReasonCode).OrderBy(s => s));
    }
}
