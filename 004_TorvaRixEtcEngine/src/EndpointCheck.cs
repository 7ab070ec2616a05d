/*
 * Records the result of checking one host: a success flag, the optional server identity and
 * certificate SHA-256, the verification time and a message.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;

namespace TorvaRix.EtcEngine;

public sealed record EndpointCheck(
    string Host,
    bool Success,
    string? ServerIdentityId,
    string? CertificateSha256,
    DateTimeOffset VerifiedAt,
    string Message);
