/*
 * Owns one HttpClient that sends every request through two retry handlers layered over the given
 * handler, with no client-wide timeout. FromExistingCredential supplies a handler that neither
 * redirects nor keeps cookies and sets a default Authorization header, while Fixture takes any
 * handler and sets none.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace TorvaRix.EtcEngine;

public sealed class UtilityBlockTransport : IDisposable
{
    internal HttpClient Client { get; }

    private UtilityBlockTransport(HttpMessageHandler handler, AuthenticationHeaderValue? authorization)
    {
        Client = new(new TransferControlGateRetryHandler(new BlockSourceReadinessRetryHandler(handler)))
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        Client.DefaultRequestHeaders.Authorization = authorization;
    }

    public static UtilityBlockTransport FromExistingCredential(AuthenticationHeaderValue authorization) =>
        new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, authorization);

    internal static UtilityBlockTransport Fixture(HttpMessageHandler handler) => new(handler, null);
    public void Dispose() => Client.Dispose();
}
