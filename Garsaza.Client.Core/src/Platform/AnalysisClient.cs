namespace Garsaza.Client.Core.Platform;

public static class AnalysisClient
{
    /// <summary>
    /// Accepts only an absolute https origin without user info, query or fragment. The returned Uri
    /// ends in a slash, so service paths resolve below it.
    /// </summary>
    public static Uri ValidateEndpoint(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new IOException("PLATFORM_ENDPOINT_INVALID");
        return uri.AbsolutePath.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }
}
