/*
 * Authentication kind of an action, which picks its AuthKinds fallback budget.
 */
namespace ObvaRen.RateLimiting;

public enum RateLimitAuthKind
{
    Protected = 0,
    Anonymous = 1,
}
