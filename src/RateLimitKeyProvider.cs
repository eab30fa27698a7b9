using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Keys a counter <c>{KeyPrefix}:{ServiceName}:{BucketKey}:{caller}</c>, the caller picked by the rule's
/// <see cref="RateLimitRule.Scope"/>. A caller without the claim its scope needs is keyed by address.
/// </summary>
public sealed class RateLimitKeyProvider : IRateLimitKeyProvider
{
    private readonly RateLimitOptions _options;

    public RateLimitKeyProvider(IOptions<RateLimitOptions> options)
    {
        _options = options.Value;
    }

    public string GetPartitionKey(HttpContext httpContext, RateLimitRule rule) =>
        _options.KeyPrefix + ":" + _options.ServiceName + ":" + rule.BucketKey + ":" + GetCaller(httpContext, rule.Scope);

    private string GetCaller(HttpContext httpContext, RateLimitScope scope)
    {
        var user = httpContext.User;

        var id = scope switch
        {
            RateLimitScope.Global => "global",
            RateLimitScope.User => Prefixed("user:", user.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? user.FindFirst("sub")?.Value),
            RateLimitScope.Tenant => Prefixed("tenant:", user.FindFirst("tenant_id")?.Value),
            _ => null,
        };

        return id ?? "ip:" + GetAddress(httpContext);
    }

    private static string? Prefixed(string prefix, string? value) =>
        string.IsNullOrEmpty(value) ? null : prefix + value;

    /// <summary>
    /// The connection's address; the first <c>X-Forwarded-For</c> entry only when
    /// <see cref="RateLimitOptions.TrustForwardedHeaders"/> is set.
    /// </summary>
    private string? GetAddress(HttpContext httpContext)
    {
        if (_options.TrustForwardedHeaders)
        {
            string? forwarded = httpContext.Request.Headers["X-Forwarded-For"];

            if (!string.IsNullOrWhiteSpace(forwarded))
            {
                return forwarded.Split(',')[0].Trim();
            }
        }

        return httpContext.Connection.RemoteIpAddress?.ToString();
    }
}
