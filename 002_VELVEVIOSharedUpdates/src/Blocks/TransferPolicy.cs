/*
 * Holds a transfer throughput policy for one use and network. Validate throws on out-of-range
 * settings, and ThresholdMbps validates first, then gives the minimum rate a transfer must reach.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record TransferPolicy(
    TransferUse Use, TransferNetwork Network, double MinimumMbps,
    TimeSpan ObservationWindow, TimeSpan ChangeCooldown,
    double? LanReferenceCapMbps = null)
{
    public TransferPolicy Validate()
    {
        // The window must be 1 second to 10 minutes, and the cooldown at least the window but at
        // most 1 hour. SsdGamePatch is allowed only on StoreLan.
        if (!Enum.IsDefined(Use) || !Enum.IsDefined(Network) ||
            !double.IsFinite(MinimumMbps) || MinimumMbps <= 0 ||
            ObservationWindow < TimeSpan.FromSeconds(1) ||
            ObservationWindow > TimeSpan.FromMinutes(10) ||
            ChangeCooldown < ObservationWindow || ChangeCooldown > TimeSpan.FromHours(1) ||
            (LanReferenceCapMbps is { } cap && (!double.IsFinite(cap) || cap <= 0)) ||
            (Use == TransferUse.SsdGamePatch && Network != TransferNetwork.StoreLan))
        {
            throw new ArgumentException("invalid-transfer-policy");
        }
        return this;
    }

    public double ThresholdMbps(double? senderLinkMbps, double? receiverLinkMbps)
    {
        Validate();
        if (Network != TransferNetwork.StoreLan || LanReferenceCapMbps is not { } cap)
        {
            return MinimumMbps;
        }

        // A missing, non-finite or non-positive link speed on either side falls back to
        // MinimumMbps.
        if (senderLinkMbps is not { } sender || receiverLinkMbps is not { } receiver ||
            !double.IsFinite(sender) || !double.IsFinite(receiver) ||
            sender <= 0 || receiver <= 0)
        {
            return MinimumMbps;
        }

        // Half the slowest of the two links and the cap. For example, sender 1000, receiver 100
        // and cap 940 give 50, which may be below MinimumMbps because the result is not floored.
        return Math.Min(sender, Math.Min(receiver, cap)) / 2;
    }
}
