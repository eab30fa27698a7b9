using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace ObvaRen.RateLimiting;

/// <summary>Registers the rate limiting of controller actions in a host.</summary>
public static class RateLimitServiceCollectionExtensions
{
    /// <summary>
    /// Binds <see cref="RateLimitOptions"/> from the <c>RateLimiting</c> section, registers the resolver,
    /// the key provider and the store chosen by <see cref="RateLimitOptions.Store"/>, and adds
    /// <see cref="RateLimitFilter"/> to every controller action.
    /// </summary>
    /// <param name="redisConnectionString">The host's Redis connection string, used when <c>Store</c> is Redis.</param>
    public static IServiceCollection AddRateLimiting(
        this IServiceCollection services,
        IConfiguration configuration,
        string? redisConnectionString)
    {
        services.Configure<RateLimitOptions>(configuration.GetSection(RateLimitOptions.SectionName));
        services.AddSingleton<IRateLimitPolicyResolver, RateLimitPolicyResolver>();
        services.AddSingleton<IRateLimitKeyProvider, RateLimitKeyProvider>();
        services.AddSingleton<IRateLimitStore>(provider =>
            provider.GetRequiredService<IOptions<RateLimitOptions>>().Value.Store == RateLimitStoreType.InMemory
                ? new InMemoryRateLimitStore()
                : new RedisRateLimitStore(redisConnectionString!));
        services.AddSingleton<RateLimitFilter>();
        services.Configure<MvcOptions>(options => options.Filters.AddService<RateLimitFilter>());

        return services;
    }
}
