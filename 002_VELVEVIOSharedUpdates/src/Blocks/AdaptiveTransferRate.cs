/*
 * Holds the settings, the per-sample input and the result records for a transfer-rate limit in
 * Mbps, plus a class that checks the settings once in its constructor. The constructor starts the
 * current limit at the initial rate. The observation and decision records carry delay, payload
 * throughput and optional gateway figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVEVIO.Shared.Updates.Blocks;

/// <summary>
/// The constructor requires the reduce-delay threshold to be strictly above the recover-delay
/// threshold, which the defaults satisfy with 20 over 10.
/// </summary>
public sealed record TransferRateOptions(
    double MinimumMbps,
    double InitialMbps,
    double MaximumMbps,
    double ExcessDelayReduceMs = 20,
    double ExcessDelayRecoverMs = 10,
    double OtherTrafficResidualFraction = .60,
    double ReduceFactor = .75,
    double RecoveryStepMbps = 5,
    double ReduceWindowSeconds = 3,
    double RecoveryWindowSeconds = 10,
    double ChangeCooldownSeconds = 5);

public sealed record TransferRateObservation(
    TimeSpan Elapsed,
    string PathIdentity,
    double? DelayMs,
    bool DelayValid,
    double ActualPayloadMbps,
    double? CircuitMbps = null,
    double? OtherTrafficMbps = null,
    TimeSpan? GatewaySampleAge = null);

public sealed record TransferRateDecision(
    double PreviousLimitMbps,
    double LimitMbps,
    double ActualPayloadMbps,
    double? BaselineDelayMs,
    double? CurrentDelayMs,
    double? ExcessDelayMs,
    bool DelayValid,
    bool GatewayUsed,
    string ReasonCode,
    bool Changed);

public sealed class AdaptiveTransferRate
{
    private readonly TransferRateOptions options;
    private readonly Queue<(TimeSpan Time, double Delay)> history = new();
    private TimeSpan last;
    private TimeSpan lastValidAt;
    private readonly Queue<double> recent = new();
    private TimeSpan? badSince;
    private TimeSpan? goodSince;
    private string path;
    private double limit;
    private double? baseline;
    /// <summary>
    /// Starts at TimeSpan.MinValue rather than zero, so it cannot be mistaken for a real elapsed
    /// time of zero.
    /// </summary>
    private TimeSpan changedAt = TimeSpan.MinValue;

    public AdaptiveTransferRate(TransferRateOptions options)
    {
        // Every option must be finite and non-negative, and Minimum ≤ Initial ≤ Maximum must hold
        // with Maximum above zero. The residual fraction must lie in (0, 1], ReduceFactor strictly
        // between 0 and 1, and the step and both windows above zero. For example, Minimum 5 with
        // Initial 3 throws. A cooldown of zero passes.
        if (new[] { options.MinimumMbps, options.InitialMbps, options.MaximumMbps,
            options.ExcessDelayReduceMs, options.ExcessDelayRecoverMs, options.OtherTrafficResidualFraction,
            options.ReduceFactor, options.RecoveryStepMbps, options.ReduceWindowSeconds,
            options.RecoveryWindowSeconds, options.ChangeCooldownSeconds }.Any(x => !double.IsFinite(x) || x < 0)
            || options.MinimumMbps > options.InitialMbps || options.InitialMbps > options.MaximumMbps || options.MaximumMbps <= 0
            || options.ExcessDelayReduceMs <= options.ExcessDelayRecoverMs
            || options.OtherTrafficResidualFraction <= 0 || options.OtherTrafficResidualFraction > 1
            || options.ReduceFactor <= 0 || options.ReduceFactor >= 1
            || options.RecoveryStepMbps <= 0 || options.ReduceWindowSeconds <= 0 || options.RecoveryWindowSeconds <= 0)
            throw new ArgumentException("invalid-transfer-rate-policy");
        this.options = options;
        // Validation has already placed InitialMbps between the minimum and maximum.
        limit = options.InitialMbps;
    }
}
