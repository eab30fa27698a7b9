using Microsoft.AspNetCore.Mvc.Abstractions;

namespace ObvaRen.RateLimiting;

/// <summary>Resolves the effective rate limit for a controller action.</summary>
public interface IRateLimitPolicyResolver
{
    /// <summary>
    /// Null means the action is not limited.
    /// </summary>
    RateLimitRule? Resolve(ActionDescriptor actionDescriptor);
}
