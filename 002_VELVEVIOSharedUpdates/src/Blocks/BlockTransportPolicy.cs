/*
 * Decides which block URIs are allowed. Any absolute HTTPS URI without user info passes. Plain
 * HTTP passes only when its scheme, host and port match one origin approved in advance. HttpsOnly
 * holds no origin. AllowExactHttpOrigin accepts only a bare http origin whose path is "/".
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed class BlockTransportPolicy
{
    private readonly Uri? approvedHttpOrigin;

    private BlockTransportPolicy(Uri? approvedHttpOrigin)
    {
        this.approvedHttpOrigin=approvedHttpOrigin;
    }

    public static BlockTransportPolicy HttpsOnly { get; } = new(null);

    public static BlockTransportPolicy AllowExactHttpOrigin(Uri approvedOrigin)
    {
        ArgumentNullException.ThrowIfNull(approvedOrigin);
        if(!approvedOrigin.IsAbsoluteUri||approvedOrigin.Scheme!=Uri.UriSchemeHttp||
            !string.IsNullOrEmpty(approvedOrigin.UserInfo)||approvedOrigin.AbsolutePath!="/"||
            !string.IsNullOrEmpty(approvedOrigin.Query)||!string.IsNullOrEmpty(approvedOrigin.Fragment))
            throw new ArgumentException("exact-http-origin-required",nameof(approvedOrigin));
        return new(new(approvedOrigin.GetLeftPart(UriPartial.Authority)));
    }

    internal void RequireApproved(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if(!uri.IsAbsoluteUri||!string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("approved-block-uri-required");
        if(uri.Scheme==Uri.UriSchemeHttps)return;
        // SchemeAndServer compares scheme, host and port, ignoring case. The error code shows
        // whether HTTP was allowed at all under this policy.
        if(uri.Scheme!=Uri.UriSchemeHttp||approvedHttpOrigin is null||
           Uri.Compare(new(uri.GetLeftPart(UriPartial.Authority)),approvedHttpOrigin,UriComponents.SchemeAndServer,
           UriFormat.SafeUnescaped,StringComparison.OrdinalIgnoreCase)!=0)
            throw new ArgumentException(approvedHttpOrigin is null?"approved-https-block-uri-required":"approved-block-origin-required");
    }
}
