using System;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Sets the rate limit of a controller or action. A value left unset is taken from the next level of
/// the effective-limit chain.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RateLimitAttribute : Attribute
{
    /// <summary>Maximum requests per <see cref="WindowSeconds"/>; 0 leaves it unset.</summary>
    public int PermitLimit { get; set; }

    /// <summary>Length of the accounting window in seconds; 0 leaves it unset.</summary>
    public int WindowSeconds { get; set; }

    public RateLimitAlgorithm Algorithm { get; set; } = RateLimitAlgorithm.Inherit;

    public RateLimitScope Scope { get; set; } = RateLimitScope.Inherit;

    /// <summary>The attribute as one level of the chain; 0 becomes null, so the next level decides.</summary>
    public RateLimitEndpointOptions ToEndpointOptions() => new()
    {
        PermitLimit = PermitLimit == 0 ? null : PermitLimit,
        WindowSeconds = WindowSeconds == 0 ? null : WindowSeconds,
        Algorithm = Algorithm,
        Scope = Scope,
    };
}
