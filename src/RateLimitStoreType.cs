/*
 * Selects which storage backend is registered for rate-limit counters.
 */
namespace ObvaRen.RateLimiting;

public enum RateLimitStoreType
{
    Redis = 0,
    InMemory = 1,
}
