using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

/// <summary>
/// The store management password (a salted PBKDF2-SHA256 hash, never the password itself) and the
/// source networks allowed to manage this server, kept in the protected management-security
/// directory. The same directory holds the server's TLS certificate, tls.lock and sync/.
/// </summary>
public sealed class StoreSecurity
{
    private const int Iterations = 100_000;
    private readonly string directory;

    public StoreSecurity(string directory) { this.directory = directory; }

    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent", "management-security");

    private string PathFor => Path.Combine(directory, "management-password.json");

    /// <summary>Creates the directory with a protected DACL: SYSTEM and Administrators only.</summary>
    public static void ProtectDirectory(string directory) => AgentUpdateReceipts.ProtectDirectory(directory);

    /// <summary>True for SYSTEM or an elevated Administrator.</summary>
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Length and composition are free; only an empty password is refused.</summary>
    public static void ValidatePassword(string password)
    {
        if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("관리 비밀번호를 입력하세요. 빈 값은 사용할 수 없습니다.");
    }

    /// <summary>Read from disk on every call, so a setup made by another process is seen at once.</summary>
    public bool Configured => File.Exists(PathFor);

    public string TransportDirectory => directory;

    public IEnumerable<string> Networks() => Read().Networks;

    /// <summary>Loopback is always allowed; any other source must lie in a stored network.</summary>
    public void VerifySource(IPAddress remote)
    {
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        if (IPAddress.IsLoopback(remote)) return;
        if (!Configured || !Read().Networks.Any(network => Contains(network, remote)))
            throw new UnauthorizedAccessException("허용된 매장 내부망에서만 관리할 수 있습니다.");
    }

    public void Verify(string? password, string actor, IPAddress remote)
    {
        VerifySource(remote);
        if (!Configured) throw new UnauthorizedAccessException("이 서버에서 관리 비밀번호를 먼저 설정하세요.");
        var stored = Read();
        if (string.IsNullOrEmpty(password) || !Matches(stored, password!))
            throw new UnauthorizedAccessException("매장 관리 비밀번호가 올바르지 않습니다.");
    }

    public void Initialize(string password, IEnumerable<string> networks)
    {
        if (Configured) throw new InvalidOperationException("이미 관리 비밀번호가 설정된 서버입니다.");
        Write(password, networks);
    }

    /// <summary>Replaces the password and networks without the old password, for an administrator on this server.</summary>
    public void ResetFromTrustedServer(string password, IEnumerable<string> networks) => Write(password, networks);

    public void Change(string current, string next, string actor, IPAddress remote)
    {
        Verify(current, actor, remote);
        Write(next, Read().Networks);
    }

    private void Write(string password, IEnumerable<string> networks)
    {
        ValidatePassword(password);
        var allowed = networks.Select(n => n.Trim()).Where(n => n.Length > 0).Select(Normalize)
            .Distinct(StringComparer.Ordinal).ToList();
        var salt = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
        var record = new Record(1, Iterations, Convert.ToBase64String(salt),
            Convert.ToBase64String(Derive(password, salt, Iterations)), allowed);
        Directory.CreateDirectory(directory);
        SettingsStore.AtomicWrite(PathFor, JsonSerializer.SerializeToUtf8Bytes(record, EngineJson.Options));
    }

    private Record Read()
    {
        var record = JsonSerializer.Deserialize<Record>(File.ReadAllBytes(PathFor), EngineJson.Options);
        return record is { SchemaVersion: 1, Iterations: > 0, Salt: not null, Hash: not null, Networks: not null }
            ? record : throw new IOException("관리 인증 파일 형식 오류: 자동 초기화하지 않습니다.");
    }

    private static bool Matches(Record stored, string password)
    {
        var expected = Convert.FromBase64String(stored.Hash);
        var actual = Derive(password, Convert.FromBase64String(stored.Salt), stored.Iterations);
        // Every byte is compared, so the time taken does not show where a wrong guess differs.
        var difference = expected.Length ^ actual.Length;
        for (var i = 0; i < Math.Min(expected.Length, actual.Length); i++) difference |= expected[i] ^ actual[i];
        return difference == 0;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32);
    }

    /// <summary>Accepts "a.b.c.d/n" or a bare IPv4 address (as /32); anything else is refused.</summary>
    private static string Normalize(string network)
    {
        var parts = network.Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork
            || (parts.Length == 2 && (!int.TryParse(parts[1], out var prefix) || prefix is < 0 or > 32)))
            throw new InvalidOperationException("허용 내부망 형식 오류 (예: 192.168.0.0/24): " + network);
        return parts.Length == 2 ? $"{address}/{int.Parse(parts[1])}" : $"{address}/32";
    }

    private static bool Contains(string network, IPAddress remote)
    {
        var parts = network.Split('/');
        if (remote.AddressFamily != AddressFamily.InterNetwork || parts.Length != 2 || !int.TryParse(parts[1], out var prefix)) return false;
        return ServerTopology.SameSubnet(remote.ToString(), new NicAddress(parts[0], prefix, "", "")) || prefix == 0;
    }

    private sealed record Record(int SchemaVersion, int Iterations, string Salt, string Hash, List<string> Networks);
}

/// <summary>A management password on the wire. ToString never shows the value.</summary>
public sealed record ManagementSecret(string Value)
{
    public override string ToString() => "ManagementSecret { Value = *** }";
}
