/*
 * Holds one transfer measurement as an immutable record, with a derived throughput and a Validate
 * method that checks its fields and returns the same instance, so construction and validation can
 * be chained. Failures throw InvalidDataException carrying a short code: invalid-transfer-log for
 * structure and ranges, invalid-transfer-identifier for text fields and invalid-transfer-metric
 * for optional measurements.
 */
using System;
using System.IO;
using System.Linq;
using VELVEVIO.Shared.Updates.Blocks;

namespace VELVEVIO.Shared.Updates.Telemetry
{
    public sealed record TransferLogEvent(
        int SchemaVersion,
        string SampleId,
        DateTimeOffset RecordedAt,
        string ProductId,
        string StoreId,
        string NodeId,
        string OperationId,
        string AttemptId,
        TransferUse Use,
        TransferNetwork Network,
        string FileSha256,
        string ManifestSha256,
        TransferLogPhase Phase,
        string ReasonCode,
        long PayloadBytes,
        double DurationSeconds,
        string? Sender = null,
        string? Receiver = null,
        int? BlockIndex = null,
        int? BlockBytes = null,
        long? RouteRevision = null,
        double? SenderLinkMbps = null,
        double? ReceiverLinkMbps = null,
        double? ConfiguredCircuitMbps = null,
        double? CpuSeconds = null,
        long? PeakWorkingSetBytes = null,
        string MeasurementEnvironment = "actual-transfer",
        string ResourceMeasurementScope = "not-measured")
    {
        /// <summary>
        /// Megabits per second: for example, 12,500,000 bytes over 2 seconds gives 100,000,000 bits
        /// / 2 / 1,000,000 = 50.0. A zero duration yields null instead of dividing by zero.
        /// </summary>
        public double? PayloadMbps => DurationSeconds > 0.0
            ? PayloadBytes * 8.0 / DurationSeconds / 1_000_000.0
            : null;

        public TransferLogEvent Validate()
        {
            // Comparisons against a null nullable are false, so an absent BlockIndex,
            // RouteRevision or PeakWorkingSetBytes passes. SampleId must be 32 hex digits without
            // hyphens, and SsdGamePatch requires Network to be the enum's default value.
            if (SchemaVersion != 1 || !Guid.TryParseExact(SampleId, "N", out _) ||
                RecordedAt == default || !Enum.IsDefined(Use) || !Enum.IsDefined(Network) ||
                !Enum.IsDefined(Phase) || PayloadBytes < 0 || !double.IsFinite(DurationSeconds) ||
                DurationSeconds < 0.0 || BlockIndex < 0 || RouteRevision < 0 ||
                PeakWorkingSetBytes < 0 ||
                (Use == TransferUse.SsdGamePatch && Network != default(TransferNetwork)))
            {
                throw new InvalidDataException("invalid-transfer-log");
            }

            // When present, the block size must lie between 64 KiB and 16 MiB, inclusive.
            if (BlockBytes is int blockBytes &&
                (blockBytes is < 64 * 1024 or > 16 * 1024 * 1024))
            {
                throw new InvalidDataException("invalid-transfer-log");
            }

            foreach (var value in new[] { ProductId, StoreId, NodeId, OperationId, AttemptId })
            {
                Identifier(value);
            }

            // A null Sender or Receiver is skipped, but an empty or blank string is rejected.
            foreach (var value in new[] { Sender, Receiver })
            {
                if (value != null)
                {
                    Identifier(value);
                }
            }

            Identifier(ReasonCode);
            Identifier(MeasurementEnvironment);
            Identifier(ResourceMeasurementScope);

            // The return value of BlockManifest.Hash is discarded, so an event fails here only if
            // that call throws.
            BlockManifest.Hash(FileSha256);
            BlockManifest.Hash(ManifestSha256);
            foreach (var value in new[] { SenderLinkMbps, ReceiverLinkMbps, ConfiguredCircuitMbps, CpuSeconds })
            {
                // Null metrics are skipped. Zero is accepted, while NaN, infinities and negatives
                // are rejected.
                if (value is { } metric && (!double.IsFinite(metric) || metric < 0.0))
                {
                    throw new InvalidDataException("invalid-transfer-metric");
                }
            }

            return this;
        }

        private static void Identifier(string? value)
        {
            // Accepts at most 256 characters and no control characters anywhere, so embedded
            // newlines or tabs fail.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256 ||
                value.Any(char.IsControl))
            {
                throw new InvalidDataException("invalid-transfer-identifier");
            }
        }
    }
}
