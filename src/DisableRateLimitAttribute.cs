using System;

namespace ObvaRen.RateLimiting;

/// <summary>Exempts a controller or action from rate limiting, whatever the configuration says.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class DisableRateLimitAttribute : Attribute
{
}
