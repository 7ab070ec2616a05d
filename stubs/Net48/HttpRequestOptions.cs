// Stands in for HttpRequestMessage.Options, HttpRequestOptions, HttpRequestOptionsKey<T>, HttpRequestMessage.VersionPolicy
// and HttpVersionPolicy (.NET 5+), which net48 lacks: the options are the request's Properties, where net48 keeps
// per-request values, and the version policy is kept there as well (net48's handler speaks HTTP/1.1 only).
using System.Collections;

namespace System.Net.Http;

internal enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }

internal readonly struct HttpRequestOptionsKey<TValue>(string key)
{
    public string Key { get; } = key;
}

internal sealed class HttpRequestOptions(IDictionary<string, object> properties) : IEnumerable<KeyValuePair<string, object?>>
{
    public void Set<TValue>(HttpRequestOptionsKey<TValue> key, TValue value) => properties[key.Key] = value!;
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => properties.Select(pair => new KeyValuePair<string, object?>(pair.Key, pair.Value)).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal static class HttpRequestMessageOptions
{
    private const string VersionPolicyKey = "System.Net.Http.HttpRequestMessage.VersionPolicy";

    extension(HttpRequestMessage request)
    {
        public HttpRequestOptions Options => new(request.Properties);

        public HttpVersionPolicy VersionPolicy
        {
            get => request.Properties.TryGetValue(VersionPolicyKey, out var value) && value is HttpVersionPolicy policy ? policy : HttpVersionPolicy.RequestVersionOrLower;
            set => request.Properties[VersionPolicyKey] = value;
        }
    }
}
