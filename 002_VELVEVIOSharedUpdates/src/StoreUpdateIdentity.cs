/*
 * Describes one store update by five text identifiers plus package and manifest SHA-256 digests,
 * and checks and compares such descriptions. Validate throws on the first bad field and returns
 * the same instance so calls can be chained; Matches validates both sides before comparing, so a
 * malformed identity throws ArgumentException instead of comparing false.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VELVEVIO.Shared.Updates;

public sealed record StoreUpdateIdentity(
    string StoreId,
    string ProductId,
    string OperationId,
    string ApprovalReference,
    string ReleaseId,
    string PackageSha256,
    string ManifestSha256)
{
    public StoreUpdateIdentity Validate()
    {
        foreach (string value in new[]
        {
            StoreId,
            ProductId,
            OperationId,
            ApprovalReference,
            ReleaseId
        })
        {
            // Rejects null, empty or whitespace-only values, values over 256 characters, and any
            // value containing a control character such as a newline.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl))
                throw new ArgumentException("Update identity fields must contain 1-256 non-control characters.");
        }
        foreach (string digest in new[] { PackageSha256, ManifestSha256 })
        {
            // The property pattern also rejects null, and both hex letter cases pass, which is why
            // Matches compares the digests case-insensitively while the other fields compare
            // exactly.
            if (digest is not { Length: 64 } || !digest.All(Uri.IsHexDigit))
                throw new ArgumentException("Package and manifest SHA-256 must be 64 hexadecimal characters.");
        }
        return this;
    }
    public bool Matches(StoreUpdateIdentity other)
    {
        Validate();
        ArgumentNullException.ThrowIfNull(other);
        other.Validate();
        return StoreId == other.StoreId && ProductId == other.ProductId && OperationId == other.OperationId &&
            ApprovalReference == other.ApprovalReference && ReleaseId == other.ReleaseId &&
            string.Equals(PackageSha256, other.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(ManifestSha256, other.ManifestSha256, StringComparison.OrdinalIgnoreCase);
    }
}
