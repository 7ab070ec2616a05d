namespace TorvaRix.EtcEngine;

/// <summary>What the primary registered: the saved roster, or null when some server failed.</summary>
public sealed record RosterEnrollment(NetworkSettings? Network, List<ServerResult> Results);

/// <summary>
/// The primary's side of "register-roster": it identifies the selected secondaries, builds the
/// roster with itself first, enrolls each secondary with a signed join-roster and saves the roster.
/// </summary>
public static class RosterRegistration
{
    /// <summary>
    /// The peers client approves first connections only to the selected hosts, sends the
    /// administrator's password and signs join-roster with this server's certificate.
    /// </summary>
    public static async Task<RosterEnrollment> RegisterAsync(string etcRoot, PeerIdentity self, NetworkSettings desired,
        string password, CancellationToken ct, LocalClient peers)
    {
        desired.Validate();
        var results = new List<ServerResult>();
        var entry = desired.Targets.FirstOrDefault(n => n.ServerId == self.ServerId)
            ?? throw new InvalidOperationException("서버 등록 목록에 대표 서버가 없습니다.");
        var primary = entry with { Name = self.Name, ReportedAddresses = self.Addresses, CertificateSha256 = self.CertificateSha256 };
        results.Add(new ServerResult(primary.Key, true, $"{primary.Name} · 대표 서버", null, primary));
        // Every secondary is identified before any is enrolled, so a server that cannot be reached
        // leaves the others untouched.
        var secondaries = new List<ServerNode>();
        foreach (var node in desired.Targets.Where(n => !ReferenceEquals(n, entry)))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var identified = (await peers.SendNodeAsync(node, new WireRequest("identity"), ct)).Node with { Addresses = node.Addresses };
                if (identified.ServerId == self.ServerId || secondaries.Any(s => s.ServerId == identified.ServerId))
                    throw new InvalidOperationException("같은 서버가 목록에 두 번 있습니다.");
                secondaries.Add(identified);
                results.Add(new ServerResult(identified.Key, true, $"{identified.Name} · 서버 확인", null, identified));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { results.Add(new ServerResult(node.Key, false, $"{node.Name} · 서버 확인 실패: {ex.Message}", null, node)); }
        }
        if (results.Any(r => !r.Success)) return new RosterEnrollment(null, results);

        var roster = new NetworkSettings { SchemaVersion = 2, Nodes = [primary, .. secondaries], LocalSettingsEnabled = true };
        roster.Validate();
        var hash = ServerSync.RosterHash(roster);
        results = [results[0]];
        foreach (var node in secondaries)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var joined = await EnrollAsync(peers, node, roster, hash, password, ct);
                results.Add(new ServerResult(node.Key, true, $"{node.Name} · 서버 등록 완료 · {joined}", null, node, joined));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { results.Add(new ServerResult(node.Key, false, $"{node.Name} · 서버 등록 실패: {ex.Message}", null, node)); }
        }
        if (results.Any(r => !r.Success)) return new RosterEnrollment(null, results);
        var local = NetworkSettings.Load(etcRoot);
        local.Nodes = roster.Nodes; local.LocalSettingsEnabled = true;
        local.Save(etcRoot);
        return new RosterEnrollment(local, results);
    }

    /// <summary>
    /// A new secondary takes the roster and the password with join-roster. One that already has a
    /// management password (registered before, for example in a run that failed elsewhere) refuses
    /// that, and is given the roster through roster/save-roster under the same password instead.
    /// </summary>
    private static async Task<string> EnrollAsync(LocalClient peers, ServerNode node, NetworkSettings roster, string hash,
        string password, CancellationToken ct)
    {
        try
        {
            return (await peers.SendNodeAsync(node, new WireRequest("join-roster", null, null, hash, null, false,
                new ManagementSecret(password), roster), ct)).Endpoint;
        }
        catch (RemoteRequestException joinError)
        {
            try
            {
                var current = await peers.SendNodeAsync(node, new WireRequest("roster"), ct);
                return (await peers.SendNodeAsync(node, new WireRequest("save-roster", Hash: current.Response.Hash,
                    Network: roster), ct)).Endpoint;
            }
            catch (RemoteRequestException) { throw joinError; }
        }
    }
}
