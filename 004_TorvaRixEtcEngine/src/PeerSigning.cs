/*
 * Signs and verifies server-to-server wire requests with RSA-PSS over SHA-256. The signed body is
 * compact JSON holding a Unix-seconds issue time, a hash of any authorization value, and the
 * request with its proof and authorization cleared. Each of the three signers attaches a proof
 * made of the certificate, the signature and the issue time. Each verifier first checks the action
 * and target scope and a 300-second clock window. It then checks that the embedded certificate
 * matches a roster entry and is inside its validity dates, rebuilds the same body and checks the
 * signature. Package requests must also name an allowed package kind.
 */
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public static class PeerSigning
{
    /// <summary>
    /// Signer and verifier both call this with the same issued value, so the bytes match only when
    /// the request is unchanged. Proof is cleared because it holds the signature itself.
    /// Authorization enters only as a hash, so the raw value is not in the body but is still bound
    /// by the signature.
    /// </summary>
    static byte[] Content(WireRequest request, long issued)
    {
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            issued,
            auth = request.Authorization == null ? null : EngineJson.Hash(
                Encoding.UTF8.GetBytes(request.Authorization.Value)),
            request = request with { Proof = null, Authorization = null }
        }, EngineJson.OptionsCompact);
    }

    static PeerProof CreateProof(WireRequest request, X509Certificate2 certificate, long issued)
    {
        // Throws when the certificate has no RSA private key, for example when only a public
        // certificate was loaded.
        using var key = certificate.GetRSAPrivateKey()
            ?? throw new CryptographicException("서버 서명 키 없음");
        var signature = key.SignData(Content(request, issued), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
        // The certificate travels as Base64 DER so the verifier can read its public key and match
        // its fingerprint against the roster.
        return new PeerProof(
            Convert.ToBase64String(certificate.RawData),
            Convert.ToBase64String(signature),
            issued);
    }

    public static WireRequest Sign(WireRequest request, X509Certificate2 certificate)
    {
        var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Authorization is cleared before signing, so the body carries a null auth hash. Verify
        // and VerifyPackageRequest reject any request that still has Authorization set.
        request = request with { Authorization = null };
        return request with { Proof = CreateProof(request, certificate, issued) };
    }

    public static WireRequest SignEnrollment(WireRequest request,
        X509Certificate2 certificate)
    {
        // Enrollment keeps Authorization, and its hash becomes part of the signed body;
        // VerifyEnrollment requires it to be present.
        if (request.Action != "join-roster" || request.Authorization == null)
        {
            throw new InvalidOperationException("최초 서버 등록 서명 요청 형식 오류");
        }
        var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return request with { Proof = CreateProof(request, certificate, issued) };
    }

    public static WireRequest SignPackageRequest(WireRequest request,
        X509Certificate2 certificate)
    {
        // A package request must carry no Authorization; the proof alone authenticates it.
        if (request.Action != "agent-package" || request.Authorization != null)
        {
            throw new InvalidOperationException("내부망 업데이트 요청 서명 형식 오류");
        }
        var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return request with { Proof = CreateProof(request, certificate, issued) };
    }

    public static void Verify(WireRequest request, NetworkSettings roster, string self)
    {
        // The cheap scope checks run before any certificate parsing or signature work.
        if (request.Action is not ("sync-apply" or "image-stage")
            || request.TargetServerId != self
            || request.Authorization != null)
        {
            throw new UnauthorizedAccessException("동기화 요청 대상/범위 오류");
        }
        var proof = request.Proof
            ?? throw new UnauthorizedAccessException("서버 서명 필요");
        // The window applies both ways: with IssuedAt 1000, now 1300 passes, but 1301 or 699
        // fails.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - proof.IssuedAt) > 300)
        {
            throw new UnauthorizedAccessException("서버 서명 시간 확인 필요");
        }
        using var certificate = new X509Certificate2(Convert.FromBase64String(proof.Certificate));
        // Only the first roster target counts as the primary server, and only its certificate may
        // sign sync requests; an empty roster throws here.
        var registered = roster.Targets.FirstOrDefault()
            ?? throw new UnauthorizedAccessException("대표 서버 미등록");
        if (!LocalTls.Matches(registered.CertificateSha256, certificate)
            || DateTime.UtcNow < certificate.NotBefore.ToUniversalTime()
            || DateTime.UtcNow > certificate.NotAfter.ToUniversalTime())
        {
            throw new UnauthorizedAccessException("등록된 대표 서버 서명만 허용합니다.");
        }
        // This server must appear in its own roster, and request.Hash must equal the local roster
        // hash, so both sides hold the same roster.
        if (!roster.Targets.Any(node => node.ServerId == self)
            || request.Hash != ServerSync.RosterHash(roster))
        {
            throw new UnauthorizedAccessException("서버 목록이 다릅니다. 서버 등록을 다시 확인하세요.");
        }
        using var key = certificate.GetRSAPublicKey()
            ?? throw new CryptographicException("서버 공개 키 없음");
        // The body is rebuilt from proof.IssuedAt, so changing the timestamp in transit breaks the
        // signature.
        var valid = key.VerifyData(Content(request, proof.IssuedAt),
            Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
        if (!valid)
        {
            throw new UnauthorizedAccessException("동기화 서명 검증 실패");
        }
    }

    public static void VerifyEnrollment(WireRequest request, PeerIdentity self, IPAddress source)
    {
        if (request.Action != "join-roster" || request.Authorization == null
            || request.TargetServerId != self.ServerId)
        {
            throw new UnauthorizedAccessException("최초 서버 등록 요청 범위 오류");
        }
        // The server is not enrolled yet, so the roster comes from the request itself. It is
        // validated and must match the signed request.Hash.
        var roster = request.Network
            ?? throw new UnauthorizedAccessException("최초 서버 등록 목록 없음");
        roster.Validate();
        if (request.Hash != ServerSync.RosterHash(roster))
        {
            throw new UnauthorizedAccessException("최초 서버 등록 목록 해시 불일치");
        }
        var target = roster.Targets.FirstOrDefault(node => node.ServerId == self.ServerId)
            ?? throw new UnauthorizedAccessException("최초 서버 등록 목록에 이 서버가 없습니다.");
        // Fingerprints are compared ignoring case, so upper- and lower-case hex forms match.
        if (!string.Equals(target.CertificateSha256, self.CertificateSha256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("이 서버의 보안 키가 등록 목록과 다릅니다.");
        }
        var primary = roster.Targets.FirstOrDefault()
            ?? throw new UnauthorizedAccessException("대표 서버 없음");
        // The primary, meaning the first target, must not be the server being joined.
        if (primary.ServerId == self.ServerId)
        {
            throw new UnauthorizedAccessException("대표 서버와 가입 서버가 같습니다.");
        }
        // The source must be loopback or in the same subnet as one of this server's own addresses.
        if (!IPAddress.IsLoopback(source) && !self.Addresses.Any(
            address => ServerTopology.SameSubnet(source.ToString(), address)))
        {
            throw new UnauthorizedAccessException("같은 매장 내부망의 대표 서버에서만 최초 등록할 수 있습니다.");
        }
        var proof = request.Proof
            ?? throw new UnauthorizedAccessException("대표 서버 서명 필요");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - proof.IssuedAt) > 300)
        {
            throw new UnauthorizedAccessException("대표 서버 서명 시간 확인 필요");
        }
        using var certificate = new X509Certificate2(Convert.FromBase64String(proof.Certificate));
        // Only the primary server named in the submitted roster may sign an enrollment.
        if (!LocalTls.Matches(primary.CertificateSha256, certificate)
            || DateTime.UtcNow < certificate.NotBefore.ToUniversalTime()
            || DateTime.UtcNow > certificate.NotAfter.ToUniversalTime())
        {
            throw new UnauthorizedAccessException("선택한 대표 서버의 서명이 아닙니다.");
        }
        using var key = certificate.GetRSAPublicKey()
            ?? throw new CryptographicException("대표 서버 공개 키 없음");
        var valid = key.VerifyData(Content(request, proof.IssuedAt),
            Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
        if (!valid)
        {
            throw new UnauthorizedAccessException("최초 서버 등록 서명 검증 실패");
        }
    }

    public static void VerifyPackageRequest(WireRequest request, NetworkSettings roster, string self)
    {
        if (request.Action != "agent-package"
            || request.TargetServerId != self
            || request.Authorization != null)
        {
            throw new UnauthorizedAccessException("내부망 업데이트 요청 대상/범위 오류");
        }
        // The Hash must be exactly 64 hex digits. The offset must be zero or more, and the length
        // must run from 1 to 8 × 1024 × 1024 = 8,388,608.
        if (!PeerPackageKinds.Allowed(request.Utility)
            || request.Hash?.Length != 64
            || !request.Hash.All(Uri.IsHexDigit)
            || request.PackageOffset < 0
            || request.PackageLength is < 1 or > 8 * 1024 * 1024)
        {
            throw new UnauthorizedAccessException("내부망 업데이트 요청 형식 오류");
        }
        var proof = request.Proof
            ?? throw new UnauthorizedAccessException("요청 서버 서명 필요");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - proof.IssuedAt) > 300)
        {
            throw new UnauthorizedAccessException("요청 서버 서명 시간 확인 필요");
        }
        using var certificate = new X509Certificate2(Convert.FromBase64String(proof.Certificate));
        // Any roster member except this server may request packages, as long as its certificate
        // fingerprint matches that node's entry.
        if (roster.Targets.FirstOrDefault(
            node => node.ServerId != self
                && LocalTls.Matches(node.CertificateSha256, certificate)) == null)
        {
            throw new UnauthorizedAccessException("등록된 같은 매장 서버의 요청이 아닙니다.");
        }
        // The validity period is checked after the roster match, so an unknown certificate is
        // rejected before its dates are read.
        if (DateTime.UtcNow < certificate.NotBefore.ToUniversalTime()
            || DateTime.UtcNow > certificate.NotAfter.ToUniversalTime())
        {
            throw new UnauthorizedAccessException("요청 서버 보안 키 유효기간 오류");
        }
        using var key = certificate.GetRSAPublicKey()
            ?? throw new CryptographicException("요청 서버 공개 키 없음");
        var valid = key.VerifyData(Content(request, proof.IssuedAt),
            Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
        if (!valid)
        {
            throw new UnauthorizedAccessException("내부망 업데이트 요청 서명 검증 실패");
        }
    }
}

public static class PeerPackageKinds
{
    /// <summary>
    /// Ordinal comparison makes matches case-sensitive: "agent" is allowed, "Agent" is not. Utility
    /// entries take the form utility:folder:file.
    /// </summary>
    static readonly HashSet<string> Values = new(StringComparer.Ordinal)
    {
        "agent", "updater",
        "utility:AudioModeSwitcher:AudioModeSwitcher.exe",
        "utility:BrowserManager:BrowserManager.exe",
        "utility:BrowserManager:SetDefaultBrowser.exe",
        "utility:DeskTop:DeskTop.exe",
        "utility:DeskTop:DeskTopSettings.exe",
        "utility:IconArrange:IconArrange.exe",
        "utility:IconArrange:IconArrangeSettings.exe",
        "utility:FireChanger:FireChanger.exe",
        "utility:PopUpV2:PopUpV2.exe",
        "utility:PopUpV2:PopUpV2_Editor.exe"
    };
    /// <summary>
    /// Null is never allowed.
    /// </summary>
    public static bool Allowed(string? value) => value != null && Values.Contains(value);
}
