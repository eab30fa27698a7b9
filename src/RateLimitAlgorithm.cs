/*
 * Counting algorithms for a rule; Inherit hands the choice to the next level.
 */
namespace ObvaRen.RateLimiting;

public enum RateLimitAlgorithm
{
    Inherit = -1,
    FixedWindow = 0,
    SlidingWindow = 1,
}
