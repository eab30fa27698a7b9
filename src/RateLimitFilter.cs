/*
 * Runs before each controller action: asks the resolver for the action's rule, builds a partition
 * key for the caller, and has the store count the call. An action with no rule runs uncounted. A
 * store failure other than cancellation is logged, and then the call either goes through or gets a
 * 503, as FailOpen says. Otherwise the limit headers are written when enabled, and an over-budget
 * call gets Retry-After and a 429 without the action running.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Global MVC filter that counts each call against the resolved limit of its action and answers 429
/// when the caller is over budget.
/// </summary>
public sealed class RateLimitFilter : IAsyncActionFilter
{
    private readonly IRateLimitPolicyResolver _resolver;
    private readonly IRateLimitKeyProvider _keyProvider;
    private readonly IRateLimitStore _store;
    private readonly RateLimitOptions _options;
    private readonly ILogger<RateLimitFilter> _logger;

    public RateLimitFilter(
        IRateLimitPolicyResolver resolver,
        IRateLimitKeyProvider keyProvider,
        IRateLimitStore store,
        IOptions<RateLimitOptions> options,
        ILogger<RateLimitFilter> logger)
    {
        _resolver = resolver;
        _keyProvider = keyProvider;
        _store = store;
        _options = options.Value;
        _logger = logger;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // A null rule leaves the action unlimited: no key, no count, no headers.
        var rule = _resolver.Resolve(context.ActionDescriptor);

        if (rule is null)
        {
            await next();
            return;
        }

        var httpContext = context.HttpContext;
        var partitionKey = _keyProvider.GetPartitionKey(httpContext, rule);
        RateLimitDecision decision;

        try
        {
            // Passing RequestAborted lets a client's disconnect cancel the store call; that
            // cancellation is rethrown rather than handled as a store failure below.
            decision = await _store.AcquireAsync(partitionKey, rule, httpContext.RequestAborted);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(
                exception,
                "Rate limit for {RateLimitEndpoint} could not be evaluated; the call is {RateLimitOutcome}.",
                rule.EndpointKey, _options.FailOpen ? "let through" : "refused");

            if (_options.FailOpen)
            {
                await next();
                return;
            }

            // Setting Result without calling next short-circuits the pipeline, so the action never
            // runs.
            context.Result = new StatusCodeResult(StatusCodes.Status503ServiceUnavailable);
            return;
        }

        var headers = httpContext.Response.Headers;

        // The headers are written before the allow check, so a 429 also reports the limit and
        // Remaining 0.
        if (_options.EmitHeaders)
        {
            headers["X-RateLimit-Limit"] = decision.Limit.ToString(CultureInfo.InvariantCulture);
            headers["X-RateLimit-Remaining"] = decision.Remaining.ToString(CultureInfo.InvariantCulture);
        }

        if (!decision.IsAllowed)
        {
            headers.RetryAfter = decision.RetryAfterSeconds.ToString(CultureInfo.InvariantCulture);
            context.Result = new StatusCodeResult(StatusCodes.Status429TooManyRequests);
            return;
        }

        await next();
    }
}
