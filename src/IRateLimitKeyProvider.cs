using Microsoft.AspNetCore.Http;

namespace ObvaRen.RateLimiting;

/// <summary>Builds the counter partition key for a request under a resolved rule.</summary>
public interface IRateLimitKeyProvider
{
    /// <summary>
    /// Key that decides which requests share a counter for the given rule.
    /// </summary>
    string GetPartitionKey(HttpContext httpContext, RateLimitRule rule);
}
