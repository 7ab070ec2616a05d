namespace TorvaRix.EtcEngine;

/// <summary>
/// A server's signature over a peer request: its TLS certificate (base64 DER), the RSA-PSS
/// signature (base64) and the unix time in seconds it was issued.
/// </summary>
public sealed record PeerProof(string Certificate, string Signature, long IssuedAt);
