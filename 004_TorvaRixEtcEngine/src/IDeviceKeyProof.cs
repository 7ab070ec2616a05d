namespace TorvaRix.EtcEngine;

/// <summary>
/// A device signing key and its self-signed certificate. CngDeviceKeyProof keeps it in the
/// machine key store; DeviceIdentityV2Store can be given another implementation.
/// </summary>
public interface IDeviceKeyProof : IDisposable
{
    string Name { get; }
    /// <summary>Uppercase hex SHA-256 of the public key's SubjectPublicKeyInfo.</summary>
    string Fingerprint { get; }
    /// <summary>Base64 DER certificate carrying the public key.</summary>
    string Certificate { get; }
    bool MachineProtected { get; }
    /// <summary>RSA-PSS SHA-256 signature over the data.</summary>
    byte[] Sign(byte[] data);
}
