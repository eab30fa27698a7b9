/*
 * Runs one set of cases against each IRateLimitStore: the abstract base holds the tests and each
 * subclass only supplies a store, so xUnit runs every case for the Redis store on a local server
 * and for the in-memory store. Each test uses a fresh Guid key, so counts never carry over between
 * tests or runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObvaRen.RateLimiting.Tests;

/// <summary>The cases every store answers alike; each store runs them once.</summary>
public abstract class RateLimitStoreCases
{
    protected abstract IRateLimitStore Store { get; }

    private static RateLimitRule Rule(RateLimitAlgorithm algorithm, int permitLimit, int windowSeconds) => new()
    {
        EndpointKey = "Account/New",
        BucketKey = "Account/New",
        MatchedSelector = "test",
        PermitLimit = permitLimit,
        WindowSeconds = windowSeconds,
        Algorithm = algorithm,
    };

    private Task<RateLimitDecision> Acquire(string key, RateLimitRule rule) =>
        Store.AcquireAsync(key, rule, CancellationToken.None);

    [Theory]
    [InlineData(RateLimitAlgorithm.FixedWindow)]
    [InlineData(RateLimitAlgorithm.SlidingWindow)]
    public async Task Lets_PermitLimit_calls_through_then_rejects(RateLimitAlgorithm algorithm)
    {
        var key = "test:" + Guid.NewGuid().ToString("N");
        var rule = Rule(algorithm, 3, 3600);

        // Each allowed call reports what is left after it: 2, 1, then 0 of 3.
        foreach (var remaining in new long[] { 2, 1, 0 })
        {
            var allowed = await Acquire(key, rule);
            Assert.Equal((true, 3, remaining), (allowed.IsAllowed, allowed.Limit, allowed.Remaining));
        }

        var rejected = await Acquire(key, rule);
        Assert.False(rejected.IsAllowed);
        Assert.InRange(rejected.RetryAfterSeconds, 1, 3600);
    }

    [Fact]
    public async Task Fixed_window_counts_again_in_the_next_window()
    {
        var key = "test:" + Guid.NewGuid().ToString("N");
        var rule = Rule(RateLimitAlgorithm.FixedWindow, 1, 2);

        // Starts 1.1 s into a 2 s window, so the rejected call waits for the rest of that window only.
        await Task.Delay((3100 - (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 2000)) % 2000);
        Assert.True((await Acquire(key, rule)).IsAllowed);
        // Rejected 1.1 s into the 2 s window, the call has 0.9 s left, which the store reports as
        // a Retry-After of 1 second.
        Assert.Equal(1, (await Acquire(key, rule)).RetryAfterSeconds);

        await Task.Delay(1000);
        // One second later the clock is 0.1 s into the next window, where the count starts again.
        Assert.True((await Acquire(key, rule)).IsAllowed);
    }

    [Fact]
    public async Task Sliding_window_rejected_calls_use_no_budget()
    {
        var key = "test:" + Guid.NewGuid().ToString("N");
        var rule = Rule(RateLimitAlgorithm.SlidingWindow, 3, 2);

        for (var i = 0; i < 3; i++)
        {
            Assert.True((await Acquire(key, rule)).IsAllowed);
        }

        // 1.1 s, not 1 s: a timer may fire a millisecond early against the wall clock.
        await Task.Delay(1100);

        for (var i = 0; i < 3; i++)
        {
            var rejected = await Acquire(key, rule);
            Assert.False(rejected.IsAllowed);
            // The oldest allowed call is about 1.1 s old in a 2 s window, so each rejection waits
            // about 0.9 s, reported as 1.
            Assert.InRange(rejected.RetryAfterSeconds, 1, 1);
        }

        // The allowed calls have left the window; the rejected ones were never counted.
        await Task.Delay(1100);
        // Remaining 2 means only this call is counted: the three allowed calls have expired and
        // the rejected ones left nothing.
        Assert.Equal(2, (await Acquire(key, rule)).Remaining);
    }
}

public sealed class RedisRateLimitStoreTests : RateLimitStoreCases, IDisposable
{
    /// <summary>
    /// Needs a Redis server listening on the local default port.
    /// </summary>
    private readonly RedisRateLimitStore _store = new("127.0.0.1:6379");

    protected override IRateLimitStore Store => _store;

    public void Dispose() => _store.Dispose();
}

public sealed class InMemoryRateLimitStoreTests : RateLimitStoreCases
{
    protected override IRateLimitStore Store { get; } = new InMemoryRateLimitStore();
}
