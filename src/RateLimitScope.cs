/*
 * Counter partition dimension; Inherit that no level resolves becomes User.
 */
namespace ObvaRen.RateLimiting;

public enum RateLimitScope
{
    Inherit = -1,
    User = 0,
    Tenant = 1,
    Ip = 2,
    Global = 3,
}
