/*
 * Persists the device identity binding as JSON signed by its CNG key and verifies it on load. Read
 * rejects reparse points and oversized files, validates every field and opens the named key. It
 * then checks the stored RSA-PSS signature over the canonical JSON and has the key sign a fresh
 * nonce. Write validates, signs and replaces the record under an exclusive lock file, keeping a
 * backup copy. Static helpers compute the stored hashes, map a record plus current hardware to a
 * readiness result, and recognise the metadata file names Write and the fence use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RSASignaturePadding = System.Security.Cryptography.RSASignaturePadding;

namespace TorvaRix.EtcEngine;

public sealed class DeviceIdentityV2Store
{
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Open uses openKey when it is set and returns non-null; otherwise it opens a
    /// CngDeviceKeyProof by the record's key name.
    /// </summary>
    private readonly string directory;private readonly Func<DeviceBindingData,IDeviceKeyProof>? openKey;
    public DeviceIdentityV2Store(string directory,Func<DeviceBindingData,IDeviceKeyProof>? openKey=null)
    {this.directory=directory;this.openKey=openKey;}
    public string PathFor=>Path.Combine(directory,"device-identity-v2.json");

    /// <summary>
    /// Matches only files directly inside securityDirectory: the record, its two lock files, or a
    /// Write backup or temp name ending in a 32-digit dashless GUID.
    /// </summary>
    public static bool IsMutableMetadataPath(string path,string securityDirectory)
    {
        if(!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(securityDirectory)),StringComparison.OrdinalIgnoreCase))return false;
        var name=Path.GetFileName(path);
        if(name is "device-identity-v2.json" or "device-identity-v2.lock"
            or "device-identity-v2.initialize.lock")return true;
        foreach(var prefix in new[]{"device-identity-v2.json.before-","device-identity-v2.json.new-"})
            if(name.StartsWith(prefix,StringComparison.Ordinal)
                &&Guid.TryParseExact(name[prefix.Length..],"N",out _))return true;
        return false;
    }

    public static bool IsInstallerRuntimeMetadataPath(string path,string securityDirectory)
    {
        if(IsMutableMetadataPath(path,securityDirectory))
            return true;
        // Backslashes become slashes, so sync/ and credential-staging/ match with either
        // separator.
        var relative=Path.GetRelativePath(Path.GetFullPath(securityDirectory),Path.GetFullPath(path))
            .Replace('\\','/');
        return relative is "tls.lock"
            || relative.StartsWith("sync/",StringComparison.OrdinalIgnoreCase)
            || relative.StartsWith("credential-staging/",StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// C:\Etc\ and c:\etc hash the same after full-path, trim and upper-case normalisation.
    /// </summary>
    public static string RootHash(string root) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\','/').ToUpperInvariant())));

    /// <summary>
    /// State, AcceptedHardwareHash, ReceiptId, ReceiptSha256, ExpiresAt, LegacyCompatibility and
    /// SchemaVersion are left out, so changing them keeps this hash.
    /// </summary>
    public static string BindingHash(DeviceBindingData d) => Convert.ToHexString(SHA256.HashData(
        DeviceCanonicalJson.Bytes(JsonSerializer.SerializeToElement(new
        {d.ServerId,d.DeviceId,d.OrganizationId,d.ApiOrigin,d.LegacyFileSha256,d.LegacyHardwareKey,
            d.LegacyFingerprint,d.LegacyCertificateFingerprint,d.KeyName,d.KeyFingerprint,
            d.Certificate,d.Epoch,d.BaselineHardwareHash,d.EtcRootSha256},Json))));

    public static string HardwareHash(string hardware) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(hardware.ToUpperInvariant())));

    public static string LegacyFingerprint(string server,string hardware)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            server.ToUpperInvariant()+"|"+hardware.ToUpperInvariant())));

    public static string HashFile(string path)
    {
        using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Reject an oversized input before hashing it.
        if(input.Length>65_536)throw Failure();
        return Convert.ToHexString(SHA256.HashData(input));
    }

    /// <summary>
    /// Null, wrong length or any non-hex character fails; 64 is the hex length of SHA-256.
    /// </summary>
    public static bool Hex(string? value,int length=64) => value?.Length==length && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Stops at the root, where GetDirectoryName returns null; parts that do not exist yet are
    /// skipped, so this can run before creation.
    /// </summary>
    private static void Guard(string path)
    {
        // Reject a reparse point at any existing ancestor.
        for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))
        {
            try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw Failure();}
            catch(FileNotFoundException){}
            catch(DirectoryNotFoundException){}
        }
    }
    /// <summary>
    /// FileShare.None makes any other open of the fence fail until the returned stream is disposed.
    /// </summary>
    public IDisposable AcquireInitializationFence()
    {
        Directory.CreateDirectory(directory);
        var path=Path.Combine(directory,"device-identity-v2.initialize.lock");
        Guard(path);
        return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    }
    public SignedDeviceBinding? Read()
    {
        try
        {
            Guard(PathFor);
            using var input=new FileStream(PathFor,FileMode.Open,FileAccess.Read,FileShare.Read);
            // The 262144-byte cap matches the one Write enforces.
            if(input.Length<2||input.Length>262144)throw Failure();
            var record=JsonSerializer.Deserialize<SignedDeviceBinding>(input,Json)??throw Failure();
            Validate(record.Data);
            // Runs after Validate, so KeyName already equals NameFor for this server id and epoch.
            using var key=Open(record.Data);
            if(!key.MachineProtected||key.Fingerprint!=record.Data.KeyFingerprint
                ||key.Certificate!=record.Data.Certificate)throw Failure();
            using var cert=new System.Security.Cryptography.X509Certificates.X509Certificate2(
                Convert.FromBase64String(record.Data.Certificate));
            using var pub=cert.GetRSAPublicKey()??throw Failure();
            if(!pub.VerifyData(Content(record.Data),Convert.FromBase64String(record.Signature),
                HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw Failure();
            // A disposable nonce proves current private-key possession. It is never persisted.
            var nonceContent=DeviceCanonicalJson.Bytes(JsonSerializer.SerializeToElement(
                new{v=2,purpose="local-key-possession",deviceId=record.Data.DeviceId,
                    nonce=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))},Json));
            if(!pub.VerifyData(nonceContent,key.Sign(nonceContent),
                HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw Failure();
            return record;
        }
        catch(FileNotFoundException){return null;}
        catch(DirectoryNotFoundException){return null;}
        catch(DeviceContinuityException){throw;}
        catch{throw Failure();}
    }
    public IDeviceKeyProof Open(DeviceBindingData data)
        => openKey?.Invoke(data) ?? new CngDeviceKeyProof(data.KeyName,data.Certificate);
    public void Write(DeviceBindingData data,IDeviceKeyProof key)
    {
        Validate(data);
        if(!key.MachineProtected||key.Name!=data.KeyName||key.Fingerprint!=data.KeyFingerprint)
            throw Failure();
        // Guarded before and after the directory is created, so a reparse point appearing during
        // creation is still caught.
        Guard(PathFor);Directory.CreateDirectory(directory);Guard(PathFor);
        // A concurrent Write fails to open this lock instead of interleaving.
        using(new FileStream(Path.Combine(directory,"device-identity-v2.lock"),
            FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
            var bytes=JsonSerializer.SerializeToUtf8Bytes(new SignedDeviceBinding(data,
                Convert.ToBase64String(key.Sign(Content(data)))),Json);
            if(bytes.Length>262144)throw Failure();
            // The new bytes are flushed through to disk in the .new- file before the move replaces
            // the record, so the record is never left half-written.
            if(File.Exists(PathFor))
                File.Copy(PathFor,PathFor+".before-"+Guid.NewGuid().ToString("N"),false);
            var temp=PathFor+".new-"+Guid.NewGuid().ToString("N");
            using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough))
            {output.Write(bytes);output.Flush(true);}
            File.Move(temp,PathFor,true);
        }
    }

    public static byte[] Content(DeviceBindingData data) => DeviceCanonicalJson.Bytes(
        JsonSerializer.SerializeToElement(data,Json));
    /// <summary>
    /// Needs schema 2, epoch 1 to 1024, KeyName equal to NameFor, 64-hex hashes except the 24-hex
    /// LegacyHardwareKey, legacy and baseline hashes recomputed from stored values, a known state,
    /// and an https or loopback origin.
    /// </summary>
    public static void Validate(DeviceBindingData data)
    {
        if(data.SchemaVersion != 2 || string.IsNullOrWhiteSpace(data.ServerId) || data.ServerId.Length > 128
            || string.IsNullOrWhiteSpace(data.DeviceId) || string.IsNullOrWhiteSpace(data.OrganizationId)
            || data.Epoch is < 1 or > 1024 || data.KeyName != CngDeviceKeyProof.NameFor(data.ServerId,data.Epoch)
            || !Hex(data.KeyFingerprint) || !Hex(data.LegacyFileSha256) || !Hex(data.LegacyHardwareKey,24)
            || !Hex(data.LegacyFingerprint)
            || data.LegacyFingerprint != LegacyFingerprint(data.ServerId,data.LegacyHardwareKey)
            || !Hex(data.LegacyCertificateFingerprint)
            || data.BaselineHardwareHash != HardwareHash(data.LegacyHardwareKey)
            || !Hex(data.AcceptedHardwareHash) || !Hex(data.EtcRootSha256) || data.Certificate.Length > 16384
            || data.State is not ("candidate" or "healthy" or "rebind-pending" or "revoked" or "conflict")
            || !Uri.TryCreate(data.ApiOrigin,UriKind.Absolute,out var origin) || (origin.Scheme!="https" && !origin.IsLoopback))
            throw Failure();
        // Observe later parses ExpiresAt without a try, relying on this check.
        if(data.State=="healthy" && (string.IsNullOrWhiteSpace(data.ReceiptId) || !Hex(data.ReceiptSha256)
            || !DateTimeOffset.TryParse(data.ExpiresAt,out _)))throw Failure();
    }
    /// <summary>
    /// A healthy record whose accepted hardware hash differs yields hardware-review; not being
    /// candidate or rebind-pending, it maps to diagnostic-only, false, hardware-mismatch,
    /// identity-v2-hardware-review.
    /// </summary>
    public static DeviceContinuityReadiness Assess(DeviceBindingData data,string hardware,DateTimeOffset now,
        bool centralUnavailable=false)
    {
        var observed=Observe(data,hardware,now);
        if(observed=="continuity-expired")
            // Expiry does not rewrite or revoke a fully verified legacy identity.
            return new("legacy-compatible",true,"continuity-unavailable","identity-v2-lease-expired");
        if(observed=="healthy")
            return new("operational",true,centralUnavailable?"continuity-unavailable":"healthy",
                centralUnavailable?"identity-v2-unavailable":null);

        // A candidate with the flag and matching legacy hardware yields legacy-compatible, true,
        // candidate, identity-v2-registration-pending.
        var legacyCompatible=data.LegacyCompatibility && data.LegacyHardwareKey==hardware
            && data.State is "candidate" or "rebind-pending";
        return legacyCompatible
            ? new("legacy-compatible",true,centralUnavailable?"continuity-unavailable":data.State,
                centralUnavailable?"identity-v2-unavailable":"identity-v2-registration-pending")
            : new("diagnostic-only",false,data.State=="healthy"?"hardware-mismatch":data.State,
                "identity-v2-"+observed);
    }
    /// <summary>
    /// Hardware is checked before expiry, and an ExpiresAt equal to now already counts as expired.
    /// </summary>
    public static string Observe(DeviceBindingData data,string currentHardware,DateTimeOffset now)
    {
        if(data.State!="healthy")return data.State;
        if(data.AcceptedHardwareHash!=HardwareHash(currentHardware))return "hardware-review";
        return DateTimeOffset.Parse(data.ExpiresAt)<=now?"continuity-expired":"healthy";
    }
    /// <summary>
    /// The file is hashed first, with HashFile's 65536-byte limit, then reopened and parsed; its
    /// server id and hardware key must match the binding.
    /// </summary>
    public static DeviceLegacyIdentity ReadLegacy(DeviceBindingData data,string path)
    {
        if(HashFile(path)!=data.LegacyFileSha256)throw Failure();
        using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        var identity=JsonSerializer.Deserialize<DeviceLegacyIdentity>(input,Json)??throw Failure();
        if(identity.ServerId!=data.ServerId || identity.HardwareKey!=data.LegacyHardwareKey)throw Failure();
        return identity;
    }
    /// <summary>
    /// Returns rather than throws, so callers write throw Failure().
    /// </summary>
    public static DeviceContinuityException Failure()=>new("identity-v2-record-conflict",
        "기기 보호 키와 기존 등록의 연속성을 확인하지 못했습니다. 기존 신원·인증서·인증 정보를 보존했습니다. 관리자 확인이 필요하며 자동 초기화하지 않습니다.");
}
