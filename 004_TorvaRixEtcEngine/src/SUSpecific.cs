/*
 * Defines the data shapes for a block-based file transfer. A fixed capability report says what the
 * transfer supports. A plan request names the file, node and expected hash, and the plan response
 * returns base64 manifest and approval bytes with their signature, key details and block URLs.
 */
namespace TorvaRix.EtcEngine
{
    public sealed record UtilityTransferCapabilities(
        int SchemaVersion,
        string Protocol,
        bool BlockResumeImplemented,
        bool SharedReceiveAvailable,
        bool LegacyReceiveAvailable,
        string Readiness)
    {
        /// <summary>
        /// CoreProtocol is not part of the positional constructor, so it stays null unless an
        /// object initializer sets it.
        /// </summary>
        public string CoreProtocol { get; init; }
    }

    public static class UtilityTransferCapabilityReport
    {
        /// <summary>
        /// Returns schema version 1 with block resume implemented, shared receive unavailable and
        /// legacy receive available, and leaves CoreProtocol unset.
        /// </summary>
        public static UtilityTransferCapabilities Current() =>
            new(1, "su-block-v1", true, false, true, "authority-route-contract-required");
    }

    public sealed record UtilityTransferPlanRequest(
        int SchemaVersion,
        string TransferAttemptId,
        string FileName,
        string NodeId,
        string ExpectedVersion,
        string ExpectedSha256);

    public sealed record UtilityTransferPlanResponse(
        int SchemaVersion,
        string OperationId,
        string ApprovalReference,
        string RegisteredAttemptId,
        string ManifestBytesBase64,
        string ApprovalBytesBase64,
        string SignatureBase64,
        string IssuerKeyId,
        string Algorithm,
        string PublicKeySha256,
        string[] BlockUrls,
        long StateRevision,
        string ExpiresAt,
        string TrustConfigurationReference);
}
