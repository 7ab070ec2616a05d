/*
 * Tries the configured connection paths in order, each under its own timeout, and records one
 * attempt per path. It stops at the first path that connects. In StoreLan mode, non-Lan paths are
 * recorded as excluded without a connection attempt. Timeouts, HTTP failures and socket failures
 * are recorded and the loop moves on. Caller cancellation, a connected but unauthenticated peer,
 * or a malformed reason code throw and abandon the remaining paths.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

/// <summary>
/// Selected is null when no path connected. Attempts keeps the configured order, including excluded
/// and failed paths.
/// </summary>
public sealed record RelayConnectionResult(RelayConnectionPath? Selected, IReadOnlyList<RelayConnectionAttempt> Attempts);

public static class ConnectionAttempts
{
    public static async Task<RelayConnectionResult> TryAsync(RelayNetworkMode mode, IReadOnlyList<RelayConnectionPath> configuredPaths, Func<RelayConnectionPath, CancellationToken, Task<RelayProbe>> connect, CancellationToken token = default, TimeSpan? attemptTimeout = null)
    {
        // The default is 10 s per attempt; validation below allows up to 2 minutes.
        var timeout = attemptTimeout ?? TimeSpan.FromSeconds(10);
        // Rejects undefined modes, unknown or duplicate paths, too many paths, and unbounded timing before any connection attempt.
        if (!Enum.IsDefined(mode) || configuredPaths.Count > 6 || configuredPaths.Any(x => !Enum.IsDefined(x)) || configuredPaths.Distinct().Count() != configuredPaths.Count || timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2)) throw new ArgumentException("invalid-connection-policy");
        var results = new List<RelayConnectionAttempt>();
        foreach (var path in configuredPaths)
        {
            token.ThrowIfCancellationRequested();
            // Excluded paths are recorded with 0 elapsed milliseconds.
            if (mode == RelayNetworkMode.StoreLan && path != RelayConnectionPath.Lan) { results.Add(new(path,false,"lan-policy-path-excluded",0,null)); continue; }
            // Each path gets its own linked source, disposed at the end of that iteration, so one
            // timeout never cancels later attempts.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
            bounded.CancelAfter(timeout);
            var timer = System.Diagnostics.Stopwatch.StartNew();
            RelayProbe probe;
            // An OperationCanceledException counts as a timeout only when the caller's token is
            // not cancelled. Exception types other than the ones caught here propagate.
            try { probe = await connect(path, bounded.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { results.Add(new(path,false,"connection-timeout",timer.ElapsedMilliseconds,null)); continue; }
            catch (HttpRequestException error) { results.Add(new(path,false,"http-connect-failed",timer.ElapsedMilliseconds,error.HttpRequestError.ToString())); continue; }
            catch (System.Net.Sockets.SocketException error) { results.Add(new(path,false,"socket-connect-failed",timer.ElapsedMilliseconds,error.SocketErrorCode.ToString())); continue; }
            // A connector that ignores the token and returns after the deadline still has its
            // result discarded as a timeout, unless the caller cancelled, in which case this
            // throws.
            if (bounded.IsCancellationRequested) { token.ThrowIfCancellationRequested(); results.Add(new(path,false,"connection-timeout",timer.ElapsedMilliseconds,null)); continue; }
            if (probe.Connected && !probe.PeerAuthenticated) throw new UnauthorizedAccessException("connected-peer-authentication-rejected");
            // The connector must provide a privacy-safe enumerated reason; never substitute transport-selected or diagnostic free text.
            if (string.IsNullOrWhiteSpace(probe.ReasonCode) || probe.ReasonCode.Length > 128 || probe.ReasonCode.Any(x => !char.IsAsciiLetterOrDigit(x) && x != '-' && x != '_')) throw new ArgumentException("machine-reason-code-required");
            // The error-detail field is null here; only HTTP and socket failures fill it with the
            // error enum name.
            results.Add(new(path,probe.Connected,probe.ReasonCode,timer.ElapsedMilliseconds,null));
            if (probe.Connected) return new(path,results);
        }
        // An empty path list also ends here, with no attempts.
        return new(null,results);
    }
}
