namespace ObvaRen.RateLimiting;

/// <summary>Configuration levels of the effective-limit chain, most specific first.</summary>
public enum RateLimitMatchLevel
{
    /// <summary>
    /// Lower values are more specific; the resolver compares levels against Group numerically.
    /// </summary>
    Endpoint = 0,
    ActionAttribute = 1,
    Group = 2,
    Controller = 3,
    ControllerAttribute = 4,
    AuthKind = 5,
    Default = 6,
}
