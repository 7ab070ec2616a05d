/*
 * A delegating HTTP handler that sends each request through once and acts only when a 425 answer
 * comes back for an HTTPS GET with no content whose path matches the block pattern. In that case
 * it resends fresh copies of the GET until a non-425 response arrives, the retry count runs out,
 * or a shared time budget is spent. Each wait follows Retry-After, either as a delta or as a date,
 * or else a doubling delay capped at 2 s. Every form of exhaustion surfaces as the same
 * HttpRequestException carrying status 425, while cancellation by the caller propagates as
 * cancellation.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace TorvaRix.EtcEngine;

/// <summary>Handles only a completed GET on a controller-approved block endpoint that reports bounded source readiness.</summary>
internal sealed class BlockSourceReadinessRetryHandler : DelegatingHandler
{
    private readonly int maximumRetries;
    private readonly TimeSpan initialDelay;
    private readonly TimeSpan retryBudget;

    internal BlockSourceReadinessRetryHandler(HttpMessageHandler inner, int maximumRetries = 5, TimeSpan? initialDelay = null, TimeSpan? retryBudget = null) : base(inner)
    {
        this.maximumRetries = maximumRetries;
        this.initialDelay = initialDelay ?? TimeSpan.FromMilliseconds(200.0);
        this.retryBudget = retryBudget ?? TimeSpan.FromSeconds(10.0);
        // Accepted ranges are 0–5 retries, an initial delay of 0–2 s and a budget above zero up to
        // 10 s; any violation is reported under the maximumRetries parameter name.
        if (maximumRetries is < 0 or > 5 || this.initialDelay < TimeSpan.Zero || this.initialDelay > TimeSpan.FromSeconds(2.0) || this.retryBudget <= TimeSpan.Zero || this.retryBudget > TimeSpan.FromSeconds(10.0))
        {
            throw new ArgumentOutOfRangeException(nameof(maximumRetries));
        }
    }

    /// <summary>
    /// AbsolutePath excludes the query string, so a query never affects the match, and the final
    /// segment must be digits only.
    /// </summary>
    internal static bool IsGrantBlockGet(HttpRequestMessage request) => request.Method == HttpMethod.Get && request.Content is null && request.RequestUri is { Scheme: "https" } value && Regex.IsMatch(value.AbsolutePath, "^/api/v1/etc-agent/commands/[^/]+/transfer-grants/[^/]+/blocks/[0-9]+$", RegexOptions.CultureInvariant);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var response = await base.SendAsync(request, token);
        // Non-425 responses and non-matching requests are returned untouched, so other calls pay
        // no extra cost.
        if ((int)response.StatusCode != 425 || !IsGrantBlockGet(request)) return response;
        // The clock starts after the first response, so the first attempt's own duration is not
        // charged to the budget.
        var elapsed = Stopwatch.StartNew();
        for (var retry = 0; retry < maximumRetries; retry++)
        {
            var remaining = retryBudget - elapsed.Elapsed;
            // Without Retry-After and with the default 200 ms, retries 0 to 4 wait 200, 400, 800,
            // 1600 and then min(2000, 3200) = 2000 ms.
            var delay = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : TimeSpan.FromMilliseconds(Math.Min(2000.0, initialDelay.TotalMilliseconds * Math.Pow(2.0, retry))));
            if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
            // A wait that would reach or pass the remaining budget fails at once instead of
            // sleeping to no purpose.
            if (remaining <= TimeSpan.Zero || delay >= remaining)
            {
                response.Dispose();
                throw Exhausted();
            }
            response.Dispose();
            await Task.Delay(delay, token);
            remaining = retryBudget - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero) throw Exhausted();
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The resend is bounded by whatever budget is left after the delay.
            budget.CancelAfter(remaining);
            // A fresh message is built for each attempt, copying the version, version policy,
            // headers and options but never a body.
            using var next = new HttpRequestMessage(HttpMethod.Get, request.RequestUri) { Version = request.Version, VersionPolicy = request.VersionPolicy };
            foreach (var header in request.Headers) next.Headers.TryAddWithoutValidation(header.Key, header.Value);
            foreach (var option in request.Options) next.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
            try
            {
                response = await base.SendAsync(next, budget.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // This is reached only when the budget timer, not the caller's token, cancelled
                // the send.
                throw Exhausted();
            }
            // Any other status, errors included, goes back to the caller as is.
            if ((int)response.StatusCode != 425) return response;
        }
        // A 425 is still present after the last retry; with maximumRetries set to 0 this point is
        // reached without any resend.
        response.Dispose();
        throw Exhausted();
    }

    /// <summary>
    /// The caller sees status 425 in the exception whether the budget or the retry count ran out.
    /// </summary>
    private static HttpRequestException Exhausted() => HttpRequestExceptionStatus.Create("approved-block-source-not-ready-retry-budget-exhausted", null, (HttpStatusCode)425);
}
