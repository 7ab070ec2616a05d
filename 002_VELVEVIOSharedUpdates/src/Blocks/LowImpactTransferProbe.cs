/*
 * Takes round-trip measurements through a caller-supplied callback with a budget. Only one
 * measurement runs at a time, and accepted starts are at least the minimum interval apart. Every
 * outcome, including a timeout, a skip or a failure, comes back as a result with a reason code.
 * The busy flag is cleared only after the callback's task actually finishes, so a callback that
 * hangs keeps later calls skipped.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

// Only valid samples carry a round-trip time; skips, timeouts and failures remain machine-readable reason codes.
public sealed record TransferProbeResult(bool SampleValid, TimeSpan? RoundTrip, TimeSpan ObserverWallTime, string ReasonCode);

// A protocol callback supplies one already-authenticated existing-path observation; this probe never creates a data channel. Cancellation and validation failures are never laundered as valid target samples.
public sealed class LowImpactTransferProbe
{
    /// <summary>
    /// last is the timestamp of the most recent accepted start, and busy stays true while that
    /// callback's task is unfinished; both are guarded by sync.
    /// </summary>
    private readonly TimeProvider time;private readonly TimeSpan interval,timeout;private long? last;private bool busy;private readonly object sync=new();
    /// <summary>
    /// The defaults are a 3 s interval and a 1 s timeout. The interval must be at least 1 s, and
    /// the timeout must be above zero and at most 5 s.
    /// </summary>
    public LowImpactTransferProbe(TimeSpan? minimumInterval=null,TimeSpan? probeTimeout=null,TimeProvider? timeProvider=null){interval=minimumInterval??TimeSpan.FromSeconds(3);timeout=probeTimeout??TimeSpan.FromSeconds(1);if(interval<TimeSpan.FromSeconds(1)||timeout<=TimeSpan.Zero||timeout>TimeSpan.FromSeconds(5))throw new ArgumentException("invalid-probe-budget");time=timeProvider??TimeProvider.System;}
    public async Task<TransferProbeResult> TryMeasureAsync(Func<CancellationToken,Task<TimeSpan>> existingPathProbe,CancellationToken token=default)
    {
        var started=time.GetTimestamp();
        // With a 3 s interval and a previous start 2 s ago, the call is skipped with zero wall
        // time. last moves only on accepted starts, so skipped calls do not extend the window.
        lock(sync){if(busy||(last is {} previous&&time.GetElapsedTime(previous,started)<interval))return new(false,null,TimeSpan.Zero,"probe-budget-skipped");busy=true;last=started;}
        var stop=CancellationTokenSource.CreateLinkedTokenSource(token);
        Task<TimeSpan>? pending=null;
        // If the callback is still running after a timeout, the token source is disposed and busy
        // is reset in a continuation once it ends. That continuation also observes any exception.
        try {
            pending=existingPathProbe(stop.Token);
            // A timeout surfaces as TimeoutException, while cancellation by the caller is
            // rethrown. A negative delay, or a callback fault including its own cancellation, maps
            // to "probe-unavailable".
            var delay=await pending.WaitAsync(timeout,time,token).ConfigureAwait(false);if(delay<TimeSpan.Zero)throw new InvalidDataException("invalid-probe-delay");return new(true,delay,time.GetElapsedTime(started),"probe-observed");
        }
        catch(TimeoutException){return new(false,null,time.GetElapsedTime(started),"probe-timeout");}catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}catch(Exception){return new(false,null,time.GetElapsedTime(started),"probe-unavailable");}
        finally{stop.Cancel();if(pending is not null&&!pending.IsCompleted){pending.ContinueWith(done=>{_=done.Exception;stop.Dispose();lock(sync)busy=false;},CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);}else{stop.Dispose();lock(sync)busy=false;}}
    }
}
