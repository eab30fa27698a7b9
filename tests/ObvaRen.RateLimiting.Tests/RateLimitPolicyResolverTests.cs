/*
 * Runs RateLimitPolicyResolver against real MVC action descriptors of the test controllers. One
 * test removes a fully configured chain one level at a time, showing the order endpoint, action
 * attribute, group, controller entry, controller attribute, auth kind, default. The others cover
 * actions left unlimited, the choice of group and its bucket, and the auth kind picked by
 * AllowAnonymous.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ObvaRen.RateLimiting.Tests;

public sealed class RateLimitPolicyResolverTests
{
    /// <summary>The test controllers' actions as MVC itself describes them.</summary>
    private static readonly IReadOnlyList<ActionDescriptor> Actions = new ServiceCollection()
        .AddLogging()
        .AddControllers()
        .AddApplicationPart(typeof(ChainController).Assembly)
        .Services
        .BuildServiceProvider()
        .GetRequiredService<IActionDescriptorCollectionProvider>()
        .ActionDescriptors.Items;

    /// <summary>
    /// Finds the one descriptor whose Controller/Action matches; Single throws if the key names no
    /// action, so a typo fails the test rather than resolving nothing.
    /// </summary>
    private static RateLimitRule? Resolve(RateLimitOptions options, string endpointKey) =>
        new RateLimitPolicyResolver(Options.Create(options), NullLogger<RateLimitPolicyResolver>.Instance)
            .Resolve(Actions.OfType<ControllerActionDescriptor>()
                .Single(action => action.ControllerName + "/" + action.ActionName == endpointKey));

    private static (int, RateLimitMatchLevel)? Level(RateLimitOptions options, string endpointKey) =>
        Resolve(options, endpointKey) is { } rule ? (rule.PermitLimit, rule.MatchedBy) : null;

    [Fact]
    public void Walks_the_chain_from_the_most_specific_level()
    {
        // Each level gets its own PermitLimit, from 1 to 7, so the limit alone shows which level
        // won.
        var options = new RateLimitOptions
        {
            Enabled = true,
            ApplyToAllEndpoints = true,
            Default = new() { PermitLimit = 7, WindowSeconds = 70 },
            AuthKinds = new() { Protected = new() { PermitLimit = 6 } },
            Controllers = { ["Chain"] = new() { PermitLimit = 4, WindowSeconds = 40, Algorithm = RateLimitAlgorithm.SlidingWindow } },
            Groups = { ["chain"] = new() { PermitLimit = 3, Members = { "Chain/*" } } },
            Endpoints = { ["Chain/Both"] = new() { PermitLimit = 1 } },
        };

        // Unset fields come from lower levels; [RateLimit]'s Inherit hands the algorithm down.
        var rule = Resolve(options, "Chain/Both")!;
        // Window 40 and SlidingWindow come from the controller entry, since the endpoint entry and
        // [RateLimit(PermitLimit = 2)] leave them unset, and Scope is User with no level setting
        // it.
        Assert.Equal((1, RateLimitMatchLevel.Endpoint), (rule.PermitLimit, rule.MatchedBy));
        Assert.Equal((40, RateLimitAlgorithm.SlidingWindow, RateLimitScope.User), (rule.WindowSeconds, rule.Algorithm, rule.Scope));
        Assert.Equal("Chain/Both", rule.BucketKey);

        options.Endpoints.Clear();
        Assert.Equal((2, RateLimitMatchLevel.ActionAttribute), Level(options, "Chain/Both"));
        Assert.Equal((3, RateLimitMatchLevel.Group), Level(options, "Chain/Plain"));

        options.Groups.Clear();
        Assert.Equal((4, RateLimitMatchLevel.Controller), Level(options, "Chain/Plain"));

        options.Controllers.Clear();
        options.Endpoints["Chain/*"] = new() { PermitLimit = 4 };
        Assert.Equal((4, RateLimitMatchLevel.Controller), Level(options, "Chain/Plain"));

        options.Endpoints.Clear();
        // With no configuration for Chain, the class attribute PermitLimit = 5 decides;
        // PlainController has none, so the Protected auth kind does.
        Assert.Equal((5, RateLimitMatchLevel.ControllerAttribute), Level(options, "Chain/Plain"));
        Assert.Equal((6, RateLimitMatchLevel.AuthKind), Level(options, "Plain/Plain"));

        options.AuthKinds = new();
        Assert.Equal((7, RateLimitMatchLevel.Default), Level(options, "Plain/Plain"));
        Assert.Equal(70, Resolve(options, "Plain/Plain")!.WindowSeconds);

        options.ApplyToAllEndpoints = false;
        // With ApplyToAllEndpoints off, the Default alone no longer limits an action.
        Assert.Null(Resolve(options, "Plain/Plain"));
    }

    [Fact]
    public void Leaves_an_action_unlimited_when_switched_off_exempt_or_invalid()
    {
        // Only Default is set, so each null below comes from an exemption, a switch or an invalid
        // limit, not from a missing rule.
        var options = new RateLimitOptions
        {
            Enabled = true,
            ApplyToAllEndpoints = true,
            Default = new() { PermitLimit = 7, WindowSeconds = 70 },
        };
        Assert.NotNull(Resolve(options, "Plain/Plain"));
        // DisableRateLimit on the action or on its controller wins over the Default.
        Assert.Null(Resolve(options, "Chain/Exempt"));
        Assert.Null(Resolve(options, "Exempt/Plain"));

        options.Controllers["Plain"] = new() { Enabled = true };
        options.Endpoints["Plain/Plain"] = new() { Enabled = false };
        Assert.Null(Resolve(options, "Plain/Plain"));

        // A PermitLimit of 0 in an endpoint entry leaves the action unlimited even though the
        // Default sets 7.
        options.Endpoints["Plain/Plain"] = new() { PermitLimit = 0 };
        Assert.Null(Resolve(options, "Plain/Plain"));

        options.Endpoints.Clear();
        options.Enabled = false;
        Assert.Null(Resolve(options, "Plain/Plain"));
    }

    [Fact]
    public void Picks_the_group_and_its_bucket()
    {
        var options = new RateLimitOptions
        {
            Enabled = true,
            Groups =
            {
                ["Shared"] = new() { Shared = true, PermitLimit = 3, Members = { "Plain/*" } },
                ["exact"] = new() { PermitLimit = 4, Members = { "Plain/Plain" } },
                ["declared"] = new() { PermitLimit = 8 },
                ["chain"] = new() { PermitLimit = 6, Members = { "Chain/Declared", "Chain/Undeclared" } },
            },
        };

        var shared = Resolve(options, "Plain/Open")!;
        Assert.Equal((3, "group:shared"), (shared.PermitLimit, shared.BucketKey));

        // The exact member is more specific than "Plain/*"; its group is not shared.
        var exact = Resolve(options, "Plain/Plain")!;
        Assert.Equal((4, "Plain/Plain"), (exact.PermitLimit, exact.BucketKey));

        // Declared carries [RateLimitGroup("declared")], which picks that group though it lists no
        // members; Undeclared names an unknown group and falls back to the chain group that lists
        // it.
        Assert.Equal((8, RateLimitMatchLevel.Group), Level(options, "Chain/Declared"));
        Assert.Equal((6, RateLimitMatchLevel.Group), Level(options, "Chain/Undeclared"));
    }

    [Fact]
    public void AuthKinds_choose_by_AllowAnonymous()
    {
        var options = new RateLimitOptions
        {
            Enabled = true,
            AuthKinds = new() { Protected = new() { PermitLimit = 1 }, Anonymous = new() { PermitLimit = 2 } },
        };

        // AllowAnonymous on the action or on its controller selects the Anonymous budget;
        // otherwise Protected.
        Assert.Equal((1, RateLimitMatchLevel.AuthKind), Level(options, "Plain/Plain"));
        Assert.Equal((2, RateLimitMatchLevel.AuthKind), Level(options, "Plain/Open"));
        Assert.Equal((2, RateLimitMatchLevel.AuthKind), Level(options, "Open/Plain"));
    }
}
