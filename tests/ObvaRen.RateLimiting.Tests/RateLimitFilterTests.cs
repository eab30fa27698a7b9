/*
 * Starts a test-server host from key=value settings and checks the filter end to end: a limited
 * action refused past its budget, two group members drawing from one budget, and a Redis store
 * that cannot connect handled as FailOpen says.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ObvaRen.RateLimiting.Tests;

/// <summary>Calls through a real host started with <c>AddRateLimiting</c>.</summary>
public sealed class RateLimitFilterTests
{
    private static async Task<IHost> StartAsync(params string[] settings)
    {
        // Each setting splits at its first '=' only, so values that themselves contain '=' stay
        // whole; the host reads both the RateLimiting options and the Redis connection string from
        // this configuration.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(setting => setting.Split('=', 2))
                .Select(pair => new KeyValuePair<string, string?>(pair[0], pair[1])))
            .Build();

        return await new HostBuilder()
            .ConfigureWebHost(web => web
                .UseTestServer()
                .ConfigureServices(services =>
                {
                    // The controllers live in the test assembly, so MVC is pointed at it
                    // explicitly.
                    services.AddControllers().AddApplicationPart(typeof(LimitedController).Assembly);
                    services.AddRateLimiting(configuration, configuration["KeyStorageConnectionString"]);
                })
                .Configure(app => app.UseRouting().UseEndpoints(endpoints => endpoints.MapControllers())))
            .StartAsync();
    }

    [Fact]
    public async Task The_call_over_budget_gets_429_and_its_action_does_not_run()
    {
        using var host = await StartAsync("RateLimiting:Enabled=true", "RateLimiting:Store=InMemory");
        var client = host.GetTestClient();

        // Counted allows 2 calls per hour, so the first two calls pass and the third is refused.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Limited/Counted")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Limited/Counted")).StatusCode);
        var response = await client.GetAsync("/Limited/Counted");

        Assert.Equal(HttpStatusCode.TooManyRequests, response.StatusCode);
        Assert.InRange(response.Headers.RetryAfter!.Delta!.Value.TotalSeconds, 1, 3600);
        Assert.Equal("2", response.Headers.GetValues("X-RateLimit-Limit").Single());
        Assert.Equal("0", response.Headers.GetValues("X-RateLimit-Remaining").Single());
        // Calls shows the action ran twice: the refused call stopped in the filter.
        Assert.Equal(2, LimitedController.Calls);
    }

    [Fact]
    public async Task Members_of_a_shared_group_draw_from_one_budget()
    {
        // Shared=true makes both members count against one bucket with PermitLimit 1;
        // EmitHeaders=false must drop the X-RateLimit headers but not Retry-After.
        using var host = await StartAsync(
            "RateLimiting:Enabled=true",
            "RateLimiting:Store=InMemory",
            "RateLimiting:EmitHeaders=false",
            "RateLimiting:Groups:members:Shared=true",
            "RateLimiting:Groups:members:PermitLimit=1",
            "RateLimiting:Groups:members:Members:0=Limited/AddMember",
            "RateLimiting:Groups:members:Members:1=Limited/RemoveMember");
        var client = host.GetTestClient();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Limited/AddMember")).StatusCode);
        var response = await client.GetAsync("/Limited/RemoveMember");

        Assert.Equal(HttpStatusCode.TooManyRequests, response.StatusCode);
        Assert.NotNull(response.Headers.RetryAfter);
        Assert.False(response.Headers.Contains("X-RateLimit-Limit"));
    }

    [Theory]
    [InlineData(true, HttpStatusCode.OK)]
    [InlineData(false, HttpStatusCode.ServiceUnavailable)]
    public async Task An_unreachable_Redis_follows_FailOpen(bool failOpen, HttpStatusCode expected)
    {
        // The connection string points at port 1 with 200 ms timeouts and no retry, so a Redis
        // store fails quickly; FailOpen then decides between 200 and 503.
        using var host = await StartAsync(
            "RateLimiting:Enabled=true",
            "RateLimiting:FailOpen=" + failOpen,
            "KeyStorageConnectionString=127.0.0.1:1,connectTimeout=200,syncTimeout=200,asyncTimeout=200,connectRetry=0");

        Assert.Equal(expected, (await host.GetTestClient().GetAsync("/Limited/Counted")).StatusCode);
    }
}
