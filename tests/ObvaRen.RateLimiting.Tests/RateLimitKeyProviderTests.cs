/*
 * Checks the partition keys of RateLimitKeyProvider without a host: a DefaultHttpContext carries
 * the claims, a loopback address and an X-Forwarded-For list, and each assertion reads the whole
 * prefix:service:bucket:caller key.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Xunit;

namespace ObvaRen.RateLimiting.Tests;

public sealed class RateLimitKeyProviderTests
{
    /// <summary>
    /// Only the rule's BucketKey and Scope go into the key; Account/New is the default bucket.
    /// </summary>
    private static string Key(RateLimitOptions options, RateLimitScope scope, HttpContext context, string bucketKey = "Account/New") =>
        new RateLimitKeyProvider(Options.Create(options))
            .GetPartitionKey(context, new RateLimitRule { BucketKey = bucketKey, Scope = scope });

    private static HttpContext Caller(params Claim[] claims)
    {
        var context = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "test")) };
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
        // The forwarded list is set on every caller, so the tests show it is ignored unless
        // trusted, and that its first entry is the one taken when it is.
        context.Request.Headers["X-Forwarded-For"] = "192.0.2.7, 198.51.100.1";
        return context;
    }

    [Fact]
    public void The_scope_picks_the_caller()
    {
        // KeyPrefix is left at its default, which these keys show as rl.
        var options = new RateLimitOptions { ServiceName = "gateway" };
        var signedIn = Caller(new Claim(ClaimTypes.NameIdentifier, "42"), new Claim("tenant_id", "acme"));

        Assert.Equal("rl:gateway:Account/New:user:42", Key(options, RateLimitScope.User, signedIn));
        Assert.Equal("rl:gateway:Account/New:user:s-1", Key(options, RateLimitScope.User, Caller(new Claim("sub", "s-1"))));
        Assert.Equal("rl:gateway:group:members:tenant:acme", Key(options, RateLimitScope.Tenant, signedIn, "group:members"));
        // Ip scope ignores the claims and uses the connection address.
        Assert.Equal("rl:gateway:Account/New:ip:127.0.0.1", Key(options, RateLimitScope.Ip, signedIn));
        Assert.Equal("rl:gateway:Account/New:global", Key(options, RateLimitScope.Global, signedIn));

        // A caller without the claim its scope needs is keyed by address.
        Assert.Equal("rl:gateway:Account/New:ip:127.0.0.1", Key(options, RateLimitScope.User, Caller()));
        Assert.Equal("rl:gateway:Account/New:ip:127.0.0.1", Key(options, RateLimitScope.Tenant, Caller()));
    }

    [Fact]
    public void X_Forwarded_For_counts_only_when_trusted()
    {
        var options = new RateLimitOptions { ServiceName = "gateway", KeyPrefix = "edge" };

        Assert.Equal("edge:gateway:Account/New:ip:127.0.0.1", Key(options, RateLimitScope.Ip, Caller()));

        options.TrustForwardedHeaders = true;
        // With trust on, the first of the two forwarded entries, trimmed, replaces the loopback
        // address.
        Assert.Equal("edge:gateway:Account/New:ip:192.0.2.7", Key(options, RateLimitScope.Ip, Caller()));
    }
}
