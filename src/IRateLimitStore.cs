using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.RateLimiting;

/// <summary>Storage backend that counts requests per partition.</summary>
public interface IRateLimitStore
{
    /// <summary>
    /// Counts the call against the partition and reports whether it is allowed.
    /// </summary>
    Task<RateLimitDecision> AcquireAsync(string partitionKey, RateLimitRule rule, CancellationToken cancellationToken);
}
