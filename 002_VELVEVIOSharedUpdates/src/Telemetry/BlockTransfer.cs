using VELVEVIO.Shared.Updates.Blocks;

namespace VELVEVIO.Shared.Updates.Telemetry;

/// <summary>
/// The receive calls that LoggedBlockDownload makes, in its argument order, handed on to
/// VerifiedBlockDownload. Without an approved block URI, block n is read from "blocks/n" under the
/// client's base address.
/// </summary>
public static class BlockTransfer
{
    public static Task<int> ReceiveObservedAsync(HttpClient http, BlockManifest manifest, VerifiedBlockFile file,
        Func<BlockDescriptor, Uri>? blockUri, CancellationToken token, Func<DurableBlockObservation, CancellationToken, Task> observe,
        Action<TransferFailureObservation> failureObserver, TransferObservationContext failureContext) =>
        VerifiedBlockDownload.ReceiveObservedAsync(http, manifest, file, blockUri ?? BaseRelative(http), failureContext,
            failureObserver, token: token, observe: observe);

    public static Task<int> ReceiveVerifiedAsync(HttpClient http, BlockManifest manifest, VerifiedBlockFile file,
        Func<BlockDescriptor, Uri>? blockUri, CancellationToken token, Func<DurableBlockObservation, CancellationToken, Task> observe) =>
        VerifiedBlockDownload.ReceiveAsync(http, manifest, file, blockUri ?? BaseRelative(http), token: token, observe: observe);

    private static Func<BlockDescriptor, Uri> BaseRelative(HttpClient http)
    {
        var baseAddress = http.BaseAddress ?? throw new InvalidOperationException("block-base-address-required");
        return block => new Uri(baseAddress, "blocks/" + block.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
