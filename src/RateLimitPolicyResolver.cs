using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Resolves the effective rate limit for a controller action. The result is cached per action
/// descriptor since configuration and attributes are static for the life of the process.
/// </summary>
public sealed class RateLimitPolicyResolver : IRateLimitPolicyResolver
{
    private readonly RateLimitOptions _options;
    private readonly ILogger<RateLimitPolicyResolver> _logger;
    /// <summary>
    /// Cached per action descriptor Id; a null result is cached too, so an unlimited action is
    /// resolved only once.
    /// </summary>
    private readonly ConcurrentDictionary<string, RateLimitRule?> _cache = new(StringComparer.Ordinal);

    public RateLimitPolicyResolver(
        IOptions<RateLimitOptions> options,
        ILogger<RateLimitPolicyResolver> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Resolves the budget for an action, or null when the call is not limited.
    /// </summary>
    public RateLimitRule? Resolve(ActionDescriptor actionDescriptor)
    {
        // Returning null means "not limited" to callers.
        if (!_options.Enabled || actionDescriptor is null)
        {
            return null;
        }

        // Only controller actions carry the controller and action names the keys are built from;
        // anything else is not limited.
        if (actionDescriptor is not ControllerActionDescriptor controllerDescriptor)
        {
            return null;
        }

        return _cache.GetOrAdd(controllerDescriptor.Id, _ => Build(controllerDescriptor));
    }

    private RateLimitRule? Build(ControllerActionDescriptor descriptor)
    {
        var metadata = RateLimitActionMetadata.Create(descriptor);

        // The exemption wins before any configuration is consulted.
        if (metadata.IsExempt)
        {
            _logger.LogDebug(
                "Rate limiting is disabled for {RateLimitEndpoint} by [DisableRateLimit].",
                metadata.EndpointKey);

            return null;
        }

        var group = ResolveGroup(metadata);
        var layers = CollectLayers(metadata, group);

        // No level applies, which happens when ApplyToAllEndpoints is off and nothing else
        // matched.
        if (layers.Count == 0)
        {
            return null;
        }

        // The most specific level that sets Enabled decides; false turns the limit off.
        if (FirstValue(layers, static options => options.Enabled) == false)
        {
            _logger.LogDebug(
                "Rate limiting is disabled for {RateLimitEndpoint} by configuration.",
                metadata.EndpointKey);

            return null;
        }

        // The most specific level present is reported as the match even when its fields came from
        // lower levels.
        var winning = layers[0];
        // Default also fills gaps when it is not a chain level; 100 per 60 seconds is the last
        // resort.
        var baseline = _options.Default ?? new RateLimitEndpointOptions();
        // Sharing holds only when the resolved group has Shared set; otherwise each endpoint keeps
        // its own bucket.
        var isShared = group?.Options.Shared == true;

        var rule = new RateLimitRule
        {
            EndpointKey = metadata.EndpointKey,
            BucketKey = isShared ? "group:" + group!.Name.ToLowerInvariant() : metadata.EndpointKey,
            PermitLimit = FirstValue(layers, static options => options.PermitLimit) ?? baseline.PermitLimit ?? 100,
            WindowSeconds = FirstValue(layers, static options => options.WindowSeconds) ?? baseline.WindowSeconds ?? 60,
            Algorithm = FirstValue(layers, static options =>
                    options.Algorithm == RateLimitAlgorithm.Inherit ? null : options.Algorithm)
                ?? baseline.Algorithm
                ?? RateLimitAlgorithm.Inherit,
            Scope = FirstValue(layers, static options =>
                    options.Scope == RateLimitScope.Inherit ? null : options.Scope)
                ?? baseline.Scope
                ?? RateLimitScope.Inherit,
            MatchedBy = winning.Level,
            MatchedSelector = winning.Selector
        };

        // Inherit still standing after the whole chain means no level named a value.
        if (rule.Algorithm == RateLimitAlgorithm.Inherit)
        {
            rule.Algorithm = RateLimitAlgorithm.FixedWindow;
        }

        if (rule.Scope == RateLimitScope.Inherit)
        {
            rule.Scope = RateLimitScope.User;
        }

        // Zero or negative values would break window arithmetic, so such a rule is dropped,
        // leaving the endpoint unlimited rather than throwing.
        if (rule.PermitLimit <= 0 || rule.WindowSeconds <= 0)
        {
            _logger.LogWarning(
                "Rate limit for {RateLimitEndpoint} is invalid (PermitLimit {PermitLimit}, WindowSeconds {WindowSeconds}); the endpoint will not be limited.",
                metadata.EndpointKey, rule.PermitLimit, rule.WindowSeconds);

            return null;
        }

        // Levels below Group in the enum are more specific, so a member can set limits that differ
        // from the shared bucket's other members.
        if (isShared && winning.Level < RateLimitMatchLevel.Group)
        {
            _logger.LogWarning(
                "{RateLimitEndpoint} shares the budget of group {RateLimitGroup} but its limits come from {RateLimitSelector}; keep PermitLimit and WindowSeconds on the group instead.",
                metadata.EndpointKey, group!.Name, winning.Selector);
        }

        _logger.LogInformation(
            "Rate limit active for {RateLimitEndpoint} via {RateLimitSelector}: {PermitLimit} per {WindowSeconds}s, {Algorithm}, scope {Scope}, bucket {RateLimitBucket}.",
            metadata.EndpointKey,
            winning.Selector,
            rule.PermitLimit,
            rule.WindowSeconds,
            rule.Algorithm,
            rule.Scope,
            rule.BucketKey);

        return rule;
    }

    /// <summary>
    /// Every configured level that applies to this action, most specific first. The first value of
    /// each field found walking this order wins, so a level that leaves a field unset hands it down.
    /// </summary>
    private List<Layer> CollectLayers(
        RateLimitActionMetadata metadata,
        GroupMatch? group)
    {
        var layers = new List<Layer>(8);

        // Levels are appended in RateLimitMatchLevel order; FirstValue relies on this order for
        // precedence.
        if (TryGet(_options.Endpoints, metadata.EndpointKey, out var endpoint))
        {
            layers.Add(new Layer(RateLimitMatchLevel.Endpoint, "Endpoints:" + metadata.EndpointKey, endpoint!));
        }

        if (metadata.ActionAttribute is not null)
        {
            layers.Add(new Layer(
                RateLimitMatchLevel.ActionAttribute, "[RateLimit] on " + metadata.EndpointKey,
                metadata.ActionAttribute.ToEndpointOptions()));
        }

        if (group is not null)
        {
            layers.Add(new Layer(RateLimitMatchLevel.Group, "Groups:" + group.Name, group.Options));
        }

        // A Controllers entry wins over an Endpoints entry keyed {Controller}/*.
        if (!TryGet(_options.Controllers, metadata.ControllerName, out var controller))
        {
            TryGet(_options.Endpoints, metadata.ControllerName + "/*", out controller);
        }

        if (controller is not null)
        {
            layers.Add(new Layer(RateLimitMatchLevel.Controller, "Controllers:" + metadata.ControllerName, controller));
        }

        if (metadata.ControllerAttribute is not null)
        {
            layers.Add(new Layer(
                RateLimitMatchLevel.ControllerAttribute, "[RateLimit] on " + metadata.ControllerName,
                metadata.ControllerAttribute.ToEndpointOptions()));
        }

        // AuthKinds may be null in configuration; the null-conditional then adds no level.
        var authKind = _options.AuthKinds?.For(metadata.AuthKind);

        if (authKind is not null)
        {
            layers.Add(new Layer(RateLimitMatchLevel.AuthKind, "AuthKinds:" + metadata.AuthKind, authKind));
        }

        // Default appears as a chain level only here; without it, unmatched actions stay
        // unlimited.
        if (_options.ApplyToAllEndpoints)
        {
            layers.Add(new Layer(RateLimitMatchLevel.Default, "Default", _options.Default ?? new RateLimitEndpointOptions()));
        }

        return layers;
    }

    /// <summary>
    /// The group this endpoint counts against. An explicit <c>[RateLimitGroup]</c> declaration wins and
    /// names the group outright; otherwise the group whose member matches the endpoint most specifically
    /// applies, and on a tie the first such group wins.
    /// </summary>
    private GroupMatch? ResolveGroup(RateLimitActionMetadata metadata)
    {
        var groups = _options.Groups;

        if (groups is null || groups.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(metadata.DeclaredGroup))
            {
                WarnUnknownGroup(metadata);
            }

            return null;
        }

        // An explicit declaration returns before any pattern matching, even when a pattern would
        // match more specifically.
        if (!string.IsNullOrWhiteSpace(metadata.DeclaredGroup))
        {
            // An unknown declared name falls through to pattern matching after the warning.
            if (groups.TryGetValue(metadata.DeclaredGroup!, out var declared) && declared is not null)
            {
                return new GroupMatch(metadata.DeclaredGroup!, declared);
            }

            WarnUnknownGroup(metadata);
        }

        GroupMatch? matched = null;
        // Starts below zero so any match, even a score of 0, is taken.
        var matchedSpecificity = -1;
        string? overlapping = null;

        foreach (var group in groups)
        {
            if (group.Value?.Members is null)
            {
                continue;
            }

            foreach (var member in group.Value.Members)
            {
                if (!RateLimitPatternMatcher.IsMatch(member, metadata.EndpointKey))
                {
                    continue;
                }

                var specificity = RateLimitPatternMatcher.Specificity(member);

                // Strictly greater keeps the first group on a tie, so the winner depends on
                // dictionary enumeration order.
                if (specificity > matchedSpecificity)
                {
                    matchedSpecificity = specificity;
                    matched = new GroupMatch(group.Key, group.Value);
                    // A more specific match clears any tie recorded against a weaker one.
                    overlapping = null;
                }
                else if (specificity == matchedSpecificity
                         && matched is not null
                         && !string.Equals(matched.Name, group.Key, StringComparison.OrdinalIgnoreCase))
                {
                    overlapping = group.Key;
                }
            }
        }

        if (overlapping is not null)
        {
            _logger.LogWarning(
                "{RateLimitEndpoint} is matched equally well by groups {RateLimitGroup} and {RateLimitOtherGroup}; {RateLimitGroup} wins. Make one pattern more specific, or attach the endpoint with [RateLimitGroup].",
                metadata.EndpointKey, matched!.Name, overlapping, matched.Name);
        }

        return matched;
    }

    private void WarnUnknownGroup(RateLimitActionMetadata metadata) =>
        _logger.LogWarning(
            "{RateLimitEndpoint} declares rate limit group {RateLimitGroup}, which is not configured under RateLimiting:Groups; the declaration is ignored.",
            metadata.EndpointKey, metadata.DeclaredGroup);

    private static bool TryGet(
        Dictionary<string, RateLimitEndpointOptions>? source,
        string? key,
        out RateLimitEndpointOptions? value)
    {
        value = null;

        // Null entries in a dictionary count as absent.
        return source is not null && key is not null
            && source.TryGetValue(key, out value) && value is not null;
    }

    /// <summary>First non-null value from the most specific level that sets it.</summary>
    private static TValue? FirstValue<TValue>(
        List<Layer> layers,
        Func<RateLimitEndpointOptions, TValue?> selector) where TValue : struct
    {
        for (var i = 0; i < layers.Count; i++)
        {
            var value = selector(layers[i].Options);

            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    private sealed class Layer
    {
        public Layer(RateLimitMatchLevel level, string selector, RateLimitEndpointOptions options)
        {
            Level = level;
            Selector = selector;
            // A null options object becomes an all-unset level, so it contributes nothing but
            // still counts as matched.
            Options = options ?? new RateLimitEndpointOptions();
        }

        public RateLimitMatchLevel Level { get; }
        public string Selector { get; }
        public RateLimitEndpointOptions Options { get; }
    }

    private sealed class GroupMatch
    {
        public GroupMatch(string name, RateLimitGroupOptions options)
        {
            Name = name;
            Options = options;
        }

        public string Name { get; }
        public RateLimitGroupOptions Options { get; }
    }
}

/// <summary>
/// The decision the attributes and configuration produced for one controller action. Cached per
/// action descriptor.
/// </summary>
public sealed class RateLimitRule
{
    /// <summary><c>{Controller}/{Action}</c> of the action the rule was resolved for.</summary>
    public string EndpointKey { get; set; }

    /// <summary>
    /// Counter partition: the endpoint's own key for a normal limit, or <c>group:{name}</c> when the
    /// rule comes from a <see cref="RateLimitGroupOptions"/> with <see cref="RateLimitGroupOptions.Shared"/>
    /// set. Two endpoints share a budget exactly when they share this.
    /// </summary>
    public string BucketKey { get; set; }

    public int PermitLimit { get; set; }

    public int WindowSeconds { get; set; }

    public RateLimitAlgorithm Algorithm { get; set; }

    public RateLimitScope Scope { get; set; }

    /// <summary>Which configuration level set the limits.</summary>
    public RateLimitMatchLevel MatchedBy { get; set; }

    /// <summary>The pattern, group, attribute or fallback the limits came from, for logs.</summary>
    public string MatchedSelector { get; set; }

    public TimeSpan Window => TimeSpan.FromSeconds(WindowSeconds);
}

/// <summary>
/// Negative remaining or retry values are clamped to zero.
/// </summary>
public readonly struct RateLimitDecision
{
    public RateLimitDecision(bool isAllowed, long limit, long remaining, int retryAfterSeconds)
    {
        IsAllowed = isAllowed;
        Limit = limit;
        Remaining = Math.Max(0, remaining);
        RetryAfterSeconds = Math.Max(0, retryAfterSeconds);
    }

    public bool IsAllowed { get; }
    public long Limit { get; }
    public long Remaining { get; }
    public int RetryAfterSeconds { get; }

    public static RateLimitDecision Allowed(long limit, long remaining) => new(true, limit, remaining, 0);
}
