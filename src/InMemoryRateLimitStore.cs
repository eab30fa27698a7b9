using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Process-local limiter state, for a single instance or a host without Redis. Answers as
/// <see cref="RedisRateLimitStore"/> does: the same fixed and sliding windows, one entry per partition.
/// </summary>
public sealed class InMemoryRateLimitStore : IRateLimitStore
{
    private readonly ConcurrentDictionary<string, Partition> _partitions = new(StringComparer.Ordinal);

    /// <summary>Counts the call against the partition under its lock.</summary>
    public Task<RateLimitDecision> AcquireAsync(
        string partitionKey,
        RateLimitRule rule,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var windowMilliseconds = (long)rule.Window.TotalMilliseconds;
        var nowMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var partition = _partitions.GetOrAdd(partitionKey, static _ => new Partition());

        lock (partition)
        {
            return Task.FromResult(rule.Algorithm == RateLimitAlgorithm.SlidingWindow
                ? AcquireSliding(partition, rule, windowMilliseconds, nowMilliseconds)
                : AcquireFixed(partition, rule, windowMilliseconds, nowMilliseconds));
        }
    }

    private static RateLimitDecision AcquireFixed(
        Partition partition,
        RateLimitRule rule,
        long windowMilliseconds,
        long nowMilliseconds)
    {
        // Windows are numbered from the epoch, as in Redis; a new window starts the count again.
        var window = nowMilliseconds / windowMilliseconds;

        if (partition.Window != window)
        {
            partition.Window = window;
            partition.Count = 0;
        }

        // The count includes this call.
        var count = ++partition.Count;

        if (count <= rule.PermitLimit)
        {
            return RateLimitDecision.Allowed(rule.PermitLimit, rule.PermitLimit - count);
        }

        return Rejected(rule, (window + 1) * windowMilliseconds - nowMilliseconds, windowMilliseconds);
    }

    private static RateLimitDecision AcquireSliding(
        Partition partition,
        RateLimitRule rule,
        long windowMilliseconds,
        long nowMilliseconds)
    {
        var calls = partition.Calls;

        // Calls at or older than now minus window no longer count.
        while (calls.Count > 0 && calls.Peek() <= nowMilliseconds - windowMilliseconds)
        {
            calls.Dequeue();
        }

        // A rejected call adds nothing, so blocked retries do not use up the budget.
        if (calls.Count < rule.PermitLimit)
        {
            calls.Enqueue(nowMilliseconds);
            return RateLimitDecision.Allowed(rule.PermitLimit, rule.PermitLimit - calls.Count);
        }

        return Rejected(rule, windowMilliseconds - (nowMilliseconds - calls.Peek()), windowMilliseconds);
    }

    private static RateLimitDecision Rejected(RateLimitRule rule, long retryMilliseconds, long windowMilliseconds) => new(
        isAllowed: false,
        limit: rule.PermitLimit,
        remaining: 0,
        retryAfterSeconds: RedisRateLimitStore.ToRetryAfterSeconds(retryMilliseconds, windowMilliseconds));

    /// <summary>The counter of one partition: the fixed window's number and count, the sliding window's calls.</summary>
    private sealed class Partition
    {
        public long Window { get; set; } = -1;
        public long Count { get; set; }
        public Queue<long> Calls { get; } = new();
    }
}
