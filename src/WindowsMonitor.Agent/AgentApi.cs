namespace WindowsMonitor.Agent;

/// The running agent's own server API, derived from the configured metrics
/// endpoint. Adding new API paths to an already-deployed agent requires this
/// derivation to keep working, since it is the only URL an agent holds for the
/// server once it is installed.
///
/// Invariant (do not break): this type holds no FIXED URL back to the server.
/// Every endpoint is derived from the metrics endpoint passed in, so a changed
/// endpoint is followed on the next call. Caching a previously derived value would
/// recreate pinning, so keep the per-request derivation if caching is ever added.
public static class AgentApi
{
    /// <summary>The part of a {server}/api/metrics endpoint before "api/metrics";
    /// for any other endpoint, the host root.</summary>
    public static Uri BaseUri(string metricsEndpoint)
    {
        var uri = new Uri(metricsEndpoint);

        // AbsolutePath is never empty (it is "/" for a bare host), so the fallback
        // covers it.
        var path = uri.AbsolutePath.TrimEnd('/');
        var basePath = path.EndsWith("/api/metrics", StringComparison.OrdinalIgnoreCase)
            ? path[..^"api/metrics".Length]
            : "/";
        return new UriBuilder(uri) { Path = basePath, Query = "" }.Uri;
    }

    /// <summary>
    /// A leading slash would resolve from the host root and drop the base path, so it is trimmed.
    /// For example, "v1/x" under /mon/ gives /mon/v1/x.
    /// </summary>
    public static Uri Resolve(string metricsEndpoint, string relative) => new(BaseUri(metricsEndpoint), relative.TrimStart('/'));
}
