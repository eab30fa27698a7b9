/*
 * Counts requests per partition in Redis, using a fixed or a sliding window according to the
 * rule's algorithm, and runs each as one Lua script so the read and the update happen atomically.
 * AcquireAsync reads the clock once, opens the shared multiplexer on first use, and passes both to
 * the helper for that algorithm. The fixed path keeps one counter per window number and expires it
 * at the end of that window, while the sliding path keeps one sorted set of timestamps per
 * partition. Each script's reply becomes a RateLimitDecision, and a denial's retry delay is
 * rounded up to whole seconds by ToRetryAfterSeconds.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using StackExchange.Redis;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Distributed limiter state in Redis. Fixed and sliding windows use different algorithms, each
/// atomic in one Lua script.
/// </summary>
public sealed class RedisRateLimitStore : IRateLimitStore, IDisposable
{
    /// <summary>
    /// PEXPIRE only on the first INCR keeps the expiry fixed to the window's end, so later calls
    /// cannot extend it.
    /// </summary>
    private const string FixedWindowScript = @"
local count = redis.call('INCR', KEYS[1])
if count == 1 then
  redis.call('PEXPIRE', KEYS[1], ARGV[1])
end
return {count, redis.call('PTTL', KEYS[1])}";

    /// <summary>
    /// Removes members scored at or before now minus window, then admits and records the call only
    /// while fewer than limit remain. A denial reports the milliseconds until the oldest member
    /// leaves the window. Denied calls are not recorded, so they do not push that time further out.
    /// </summary>
    private const string SlidingWindowScript = @"
local now = tonumber(ARGV[1])
local window = tonumber(ARGV[2])
local limit = tonumber(ARGV[3])
redis.call('ZREMRANGEBYSCORE', KEYS[1], 0, now - window)
local count = redis.call('ZCARD', KEYS[1])
if count < limit then
  redis.call('ZADD', KEYS[1], now, ARGV[4])
  redis.call('PEXPIRE', KEYS[1], window)
  return {1, count + 1, 0}
end
local oldest = redis.call('ZRANGE', KEYS[1], 0, 0, 'WITHSCORES')
local retry = window
if oldest[2] then
  retry = window - (now - tonumber(oldest[2]))
  if retry < 0 then retry = 0 end
end
redis.call('PEXPIRE', KEYS[1], window)
return {0, count, retry}";

    /// <summary>
    /// Built once across threads on the first AcquireAsync; Dispose closes it only if it was built.
    /// </summary>
    private readonly Lazy<IConnectionMultiplexer> _connection;
    private bool _disposed;

    public RedisRateLimitStore(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("A Redis connection string is required. It normally comes from IAppSettings.KeyStorageConnectionString.", nameof(connectionString));
        }

        _connection = new Lazy<IConnectionMultiplexer>(
            () =>
            {
                // AbortOnConnectFail only controls the initial Connect. False means startup
                // cannot fail just because Redis is slow at boot.
                var configurationOptions = ConfigurationOptions.Parse(connectionString);
                configurationOptions.AbortOnConnectFail = false;
                return ConnectionMultiplexer.Connect(configurationOptions);
            },
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Atomically increments and evaluates one partition.</summary>
    public async Task<RateLimitDecision> AcquireAsync(
        string partitionKey,
        RateLimitRule rule,
        CancellationToken cancellationToken)
    {
        // A request that is already cancelled fails before any Redis work.
        cancellationToken.ThrowIfCancellationRequested();

        var database = _connection.Value.GetDatabase();
        // A 60-second rule gives 60000 here.
        var windowMilliseconds = (long)rule.Window.TotalMilliseconds;

        // Fixed windows floor this timestamp. Sliding windows use it as the score boundary.
        var nowMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Every algorithm other than SlidingWindow, Inherit included, takes the fixed-window path.
        if (rule.Algorithm == RateLimitAlgorithm.SlidingWindow)
        {
            return await AcquireSlidingAsync(database, partitionKey, rule, windowMilliseconds, nowMilliseconds);
        }

        return await AcquireFixedAsync(database, partitionKey, rule, windowMilliseconds, nowMilliseconds);
    }

    private static async Task<RateLimitDecision> AcquireFixedAsync(
        IDatabase database,
        string partitionKey,
        RateLimitRule rule,
        long windowMilliseconds,
        long nowMilliseconds)
    {
        // Window number since the Unix epoch. For example, now 125000 with a 60000 ms window gives
        // 2, so the key is '{partition}:2' and the expiry argument is 3*60000-125000 = 55000 ms,
        // the time left in that window.
        var window = nowMilliseconds / windowMilliseconds;
        var windowKey = partitionKey + ":"
            + window.ToString(CultureInfo.InvariantCulture);

        var result = (RedisResult[])await database.ScriptEvaluateAsync(
            FixedWindowScript,
            new RedisKey[] { windowKey },
            new RedisValue[] { (window + 1) * windowMilliseconds - nowMilliseconds });

        // count is this call's position within the window, and the second value is the key's PTTL.
        var count = (long)result[0];
        var ttlMilliseconds = (long)result[1];

        // With PermitLimit 5, the fifth call gets remaining 0 and the sixth is denied.
        if (count <= rule.PermitLimit)
        {
            return RateLimitDecision.Allowed(rule.PermitLimit, rule.PermitLimit - count);
        }

        return new RateLimitDecision(
            isAllowed: false,
            limit: rule.PermitLimit,
            remaining: 0,
            retryAfterSeconds: ToRetryAfterSeconds(ttlMilliseconds, windowMilliseconds));
    }

    private static async Task<RateLimitDecision> AcquireSlidingAsync(
        IDatabase database,
        string partitionKey,
        RateLimitRule rule,
        long windowMilliseconds,
        long nowMilliseconds)
    {
        // A random member keeps two calls in the same millisecond from collapsing into one
        // sorted-set entry.
        var result = (RedisResult[])await database.ScriptEvaluateAsync(
            SlidingWindowScript,
            new RedisKey[] { partitionKey },
            new RedisValue[]
            {
                nowMilliseconds,
                windowMilliseconds,
                rule.PermitLimit,
                Guid.NewGuid().ToString("N"),
            });

        // On admit, the second value includes this call, so PermitLimit 10 with 3 retained gives 7
        // remaining; on denial, the third value is the retry delay.
        var allowed = (long)result[0] == 1;
        var retained = (long)result[1];

        if (allowed)
        {
            return RateLimitDecision.Allowed(rule.PermitLimit, rule.PermitLimit - retained);
        }

        return new RateLimitDecision(
            isAllowed: false,
            limit: rule.PermitLimit,
            remaining: 0,
            retryAfterSeconds: ToRetryAfterSeconds((long)result[2], windowMilliseconds));
    }

    /// <summary>
    /// Converts a millisecond delay to whole seconds, rounding up, so 1500 becomes 2.
    /// </summary>
    internal static int ToRetryAfterSeconds(long milliseconds, long windowMilliseconds)
    {
        // A zero or negative delay, such as PTTL's negative reply for a key with no expiry, falls
        // back to a full window.
        var remainingMilliseconds = milliseconds > 0 ? milliseconds : windowMilliseconds;

        // Never less than 1, so a denied client is never told to retry at once.
        return Math.Max(1, (int)Math.Ceiling(remainingMilliseconds / 1000d));
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Avoids opening a connection only to close it.
        if (_connection.IsValueCreated)
        {
            _connection.Value.Dispose();
        }
    }
}
