/*
 * Wraps a persisted RSA key in the Microsoft software key storage provider as the device's signing
 * identity. The constructor opens the key by name, or with create builds a non-exportable 3072-bit
 * signing key. It then checks the key's policy, scope, algorithm and size, fingerprints its public
 * key, and either self-signs a certificate or checks that a supplied one carries that key. The
 * instance owns both the CngKey and the RSACng and releases them in Dispose.
 */
using System;
using System.Text;
using System.Security.AccessControl;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorvaRix.EtcEngine;

public sealed class CngDeviceKeyProof : IDeviceKeyProof, IDisposable
{
    private const CngPropertyOptions DaclSecurityInformation=(CngPropertyOptions)4;
    private readonly CngKey key;
    private readonly RSACng rsa;
    public string Name=>key.KeyName;
    public string Fingerprint{get;}
    public string Certificate{get;}
    /// <summary>
    /// True only for a machine-scope key with no export allowed whose DACL passes
    /// MachineAclRestricted; the descriptor is re-read on every query.
    /// </summary>
    public bool MachineProtected=> key.IsMachineKey
        && key.ExportPolicy==CngExportPolicies.None
        && MachineAclRestricted();
    /// <summary>
    /// Any entry that is not an access-allowed CommonAce for one of the two expected SIDs fails the
    /// check. So does a missing DACL or any exception.
    /// </summary>
    private bool MachineAclRestricted(){
        try{var property=key.GetProperty("Security Descr",DaclSecurityInformation);
            var sd=new RawSecurityDescriptor(property.GetValue()
                ??throw new CryptographicException("device-key-acl-missing"),0);
            var expected=new HashSet<string>(StringComparer.Ordinal){"S-1-5-18","S-1-5-32-544"};
            var observed=new HashSet<string>(StringComparer.Ordinal);
            if(sd.DiscretionaryAcl==null)return false;
            foreach(var ace in sd.DiscretionaryAcl)
            {
                if(ace is not CommonAce common||common.AceQualifier!=AceQualifier.AccessAllowed
                    ||!expected.Contains(common.SecurityIdentifier.Value))return false;
                if((common.AccessMask&268435456)==0
                    &&(common.AccessMask&0xF0000)!=0xF0000)return false;
                observed.Add(common.SecurityIdentifier.Value);
            }
            // SetEquals rejects a DACL granting only one of the two SIDs, which the loop alone
            // would accept.
            return observed.SetEquals(expected);
        }catch{return false;}
    }

    /// <summary>
    /// Uses the first 32 hex characters of SHA-256 over the server id, so a server id and epoch
    /// always give the same name, and a new epoch gives a new key; Validate compares KeyName
    /// against this.
    /// </summary>
    public static string NameFor(string serverId, int epoch) => "TorvaRix.Utility.DeviceV2."
        + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serverId))).Substring(0,32)
        + "." + epoch;

    public CngDeviceKeyProof(string name,string? certificate,bool create=false,bool machine=true)
    {
        var options=machine?CngKeyOpenOptions.MachineKey:CngKeyOpenOptions.None;
        if(CngKey.Exists(name,CngProvider.MicrosoftSoftwareKeyStorageProvider,options)){
            key=CngKey.Open(name,CngProvider.MicrosoftSoftwareKeyStorageProvider,options);
        }else{
            if(!create)throw new DeviceContinuityException("identity-v2-key-missing","기기 보호 키를 찾지 못했습니다. 기존 등록과 설정을 보존했습니다. 관리자 신원 복구가 필요하며 키를 자동 재생성하지 않습니다.");
            var p=new CngKeyCreationParameters{Provider=CngProvider.MicrosoftSoftwareKeyStorageProvider,
                KeyCreationOptions=machine?CngKeyCreationOptions.MachineKey:CngKeyCreationOptions.None,
                ExportPolicy=CngExportPolicies.None,KeyUsage=CngKeyUsages.Signing};
            p.Parameters.Add(new CngProperty("Length",BitConverter.GetBytes(3072),CngPropertyOptions.None));
            key=CngKey.Create(CngAlgorithm.Rsa,name,p);
            if(machine)
            {
                // A protected DACL granting generic all to LocalSystem and built-in
                // Administrators, the same SIDs MachineAclRestricted requires; on failure the key
                // handle is released before rethrowing.
                try{var sd=new RawSecurityDescriptor("D:P(A;;GA;;;SY)(A;;GA;;;BA)");
                    var raw=new byte[sd.BinaryLength];sd.GetBinaryForm(raw,0);
                    key.SetProperty(new CngProperty("Security Descr",raw,CngPropertyOptions.Persist|DaclSecurityInformation));
                }catch{key.Dispose();throw;}
            }
        }
        try{
            if(key.ExportPolicy!=CngExportPolicies.None||key.IsMachineKey!=machine
                ||key.AlgorithmGroup!=CngAlgorithmGroup.Rsa)
                throw new CryptographicException("device-key-policy");
            rsa=new RSACng(key);
#pragma warning disable CA1416
            if(rsa.KeySize<3072)throw new CryptographicException("device-key-size");
#pragma warning restore CA1416
            Fingerprint=Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()));
            if(certificate==null)
            {
                var req=new CertificateRequest("CN=TorvaRix Utility Device V2",rsa,
                    HashAlgorithmName.SHA256,RSASignaturePadding.Pss);
                // Backdated five minutes so the certificate is already valid for a verifier whose
                // clock lags slightly.
                using var cert=req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5),DateTimeOffset.UtcNow.AddYears(10));
                Certificate=Convert.ToBase64String(cert.RawData);
            }
            else
            {
                using var cert=new X509Certificate2(Convert.FromBase64String(certificate));
                using var pub=cert.GetRSAPublicKey()??throw new CryptographicException("device-public-key-missing");
                // A supplied certificate is accepted only when its public key has this key's
                // fingerprint.
                if(Convert.ToHexString(SHA256.HashData(pub.ExportSubjectPublicKeyInfo()))!=Fingerprint)
                    throw new CryptographicException("device-certificate-conflict");
                Certificate=certificate;
            }
        }catch{key.Dispose();throw;}
    }
    public byte[] Sign(byte[] bytes) { return rsa.SignData(bytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pss); }
    public void Dispose() { rsa.Dispose(); key.Dispose(); }
}
