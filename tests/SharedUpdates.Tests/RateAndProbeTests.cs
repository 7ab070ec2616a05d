/*
 * Checks two timing helpers. The transfer rate limiter paces writes, and at a zero limit it holds
 * transfers until the limit is raised. The transfer probe turns each callback outcome into a
 * reason code and then skips a second measurement made straight after.
 */
using System.Diagnostics;
using VELVEVIO.Shared.Updates.Blocks;
using Xunit;

namespace SharedUpdates.Tests;

public class RateAndProbeTests
{
    [Fact]
    public async Task LimiterPacesWritesToTheConfiguredRate()
    {
        var limiter = new SharedTransferRateLimiter(8); // 1,000,000 bytes a second in 64 KiB bursts
        var output = new MemoryStream();
        var timer = Stopwatch.StartNew();
        // At the rate noted above, 200,000 bytes take 0.2 seconds, so the 0.15-second floor leaves
        // some slack while still proving the writes were held back; the 5-second ceiling only
        // catches a stall.
        await limiter.WriteAsync(output, new byte[200_000]);
        Assert.Equal(200_000, output.Length);
        Assert.InRange(timer.Elapsed.TotalSeconds, 0.15, 5);
    }

    [Fact]
    public async Task ZeroRateHoldsTransfersUntilTheLimitIsRaised()
    {
        var limiter = new SharedTransferRateLimiter(0);
        var waiting = limiter.WaitAsync(1024);
        // The 200 ms pause gives the waiter time to complete if the zero limit failed to hold it.
        await Task.Delay(200);
        Assert.False(waiting.IsCompleted);
        limiter.SetLimitMbps(100);
        // WhenAny returns the waiter only if raising the limit released it within 5 seconds.
        Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(5000)));
    }

    [Theory]
    [InlineData("observed", "probe-observed")]
    [InlineData("negative", "probe-unavailable")]
    [InlineData("fails", "probe-unavailable")]
    [InlineData("hangs", "probe-timeout")]
    public async Task ProbeReportsOnlyValidSamplesAndKeepsItsInterval(string behaviour, string reason)
    {
        var probe = new LowImpactTransferProbe(probeTimeout: TimeSpan.FromMilliseconds(100));
        Func<CancellationToken, Task<TimeSpan>> callback = behaviour switch
        {
            "observed" => _ => Task.FromResult(TimeSpan.FromMilliseconds(5)),
            "negative" => _ => Task.FromResult(TimeSpan.FromMilliseconds(-5)),
            "fails" => _ => Task.FromException<TimeSpan>(new IOException()),
            _ => token => Task.Delay(-1, token).ContinueWith(_ => TimeSpan.Zero)
        };
        var result = await probe.TryMeasureAsync(callback);
        Assert.Equal((reason, reason == "probe-observed"), (result.ReasonCode, result.SampleValid));
        // An immediate second call on the same probe is expected to report the budget skip,
        // whatever the first call's outcome was.
        Assert.Equal("probe-budget-skipped", (await probe.TryMeasureAsync(callback)).ReasonCode);
    }
}
