using System;
using System.Collections.Generic;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Configuration for the API Gateway's distributed rate limit.
/// Section name: <c>RateLimiting</c>.
/// </summary>
/// <remarks>
/// The effective limit for a call resolves
/// <c>Endpoints entry &gt; [RateLimit] on the action &gt; Groups &gt; Controllers &gt; [RateLimit] on the controller &gt; AuthKinds &gt; Default</c>.
/// A setting left unset at one level is taken from the next.
///
/// <para>Keys are <c>{Controller}/{Action}</c>, e.g. <c>Account/EmailSignIn</c>. Group members accept
/// <c>*</c> ("zero or more characters"), so <c>*Login*</c>, <c>*/Sign*</c> and <c>*Sign*</c> are all
/// valid. A pattern that is not a wildcard matches the whole key.</para>
///
/// <para>A limit can be shared by several endpoints: declare it once under <see cref="Groups"/> with
/// <c>Shared</c> set and list its members, e.g.
/// <c>{ "Shared": true, "Members": [ "Account/New", "Account/AddMember", "Account/RemoveMember" ] }</c>,
/// or point a controller or action at a <see cref="Groups"/> entry with <c>[RateLimitGroup("name")]</c>.
/// Members of a shared group draw from one budget.</para>
/// </remarks>
public sealed class RateLimitOptions
{
    /// <summary>
    /// Configuration section the options bind from; renaming it detaches every existing appsettings
    /// entry.
    /// </summary>
    public const string SectionName = "RateLimiting";

    /// <summary>
    /// Master switch: while false the resolver returns null for every action, so nothing is limited
    /// whatever the other settings say.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Which rate-limit storage backend to register. Defaults to <see cref="RateLimitStoreType.Redis"/>.</summary>
    public RateLimitStoreType Store { get; set; } = RateLimitStoreType.Redis;

    /// <summary>
    /// Adds <see cref="Default"/> as the last level of every action's chain, so calls that match nothing
    /// more specific are limited too. Left off, a call with no matching level is not limited.
    /// </summary>
    public bool ApplyToAllEndpoints { get; set; }

    /// <summary>Alias of <see cref="ApplyToAllEndpoints"/>.</summary>
    public bool ApplyDefaultToAllEndpoints
    {
        // Both names read and write one flag, so whichever key the configuration uses takes
        // effect.
        get => ApplyToAllEndpoints;
        set => ApplyToAllEndpoints = value;
    }

    /// <summary>
    /// Fallback values for every resolved rule, and the last level of the chain when
    /// <see cref="ApplyToAllEndpoints"/> is true.
    /// </summary>
    public RateLimitEndpointOptions Default { get; set; } = new();

    /// <summary>
    /// Fallback levels keyed by the action's authentication kind, checked after the controller levels.
    /// </summary>
    public RateLimitAuthKindOptions AuthKinds { get; set; } = new();

    /// <summary>Per-controller budgets, keyed by controller name, e.g. <c>Account</c>.</summary>
    public Dictionary<string, RateLimitEndpointOptions> Controllers { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Named limits shared by several endpoints. Set <see cref="RateLimitGroupOptions.Shared"/> on an entry
    /// to make its <see cref="RateLimitGroupOptions.Members"/> draw from one budget. Members are
    /// <c>{Controller}/{Action}</c> keys in which <c>*</c> matches any characters; the most specific member wins.
    /// </summary>
    public Dictionary<string, RateLimitGroupOptions> Groups { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-action overrides, keyed by the exact <c>{Controller}/{Action}</c>. An entry keyed
    /// <c>{Controller}/*</c> stands in for a missing <see cref="Controllers"/> entry.
    /// </summary>
    public Dictionary<string, RateLimitEndpointOptions> Endpoints { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Let calls through when the limit could not be evaluated, for example when Redis is unreachable.
    /// </summary>
    public bool FailOpen { get; set; } = true;

    /// <summary>Emit rate-limit response headers.</summary>
    public bool EmitHeaders { get; set; } = true;

    /// <summary>
    /// Trust forwarded-client headers when identifying the caller. Enable it only behind an edge
    /// that sanitizes those headers.
    /// </summary>
    public bool TrustForwardedHeaders { get; set; }

    /// <summary>
    /// Isolates counters per service. Keep it stable so rolling deploys land on the same counters.
    /// </summary>
    public string ServiceName { get; set; }

    /// <summary>Counter key prefix. Kept stable across pods so a shared budget works.</summary>
    public string KeyPrefix { get; set; } = "rl";
}

/// <summary>
/// A rate limit budget. Each setting left unset is taken from the next level of the
/// effective-limit chain.
/// </summary>
public class RateLimitEndpointOptions
{
    /// <summary>The most specific level that sets this decides; false disables the limit.</summary>
    public bool? Enabled { get; set; }

    /// <summary>Maximum requests per <see cref="WindowSeconds"/>.</summary>
    public int? PermitLimit { get; set; }

    /// <summary>Length of the accounting window in seconds.</summary>
    public int? WindowSeconds { get; set; }

    /// <summary>Fixed window is the cheapest; sliding window smooths the reset at a window boundary.</summary>
    public RateLimitAlgorithm? Algorithm { get; set; }

    /// <summary>The dimension that partitions the counter.</summary>
    public RateLimitScope? Scope { get; set; }
}

/// <summary>
/// The fallback levels keyed by the action's authentication kind. Fields are explicit rather than
/// a dictionary so appsettings binding stays strongly typed.
/// </summary>
public sealed class RateLimitAuthKindOptions
{
    /// <summary>
    /// Either entry may be absent; a null entry just adds no level to the chain.
    /// </summary>
    public RateLimitEndpointOptions? Protected { get; set; }
    public RateLimitEndpointOptions? Anonymous { get; set; }

    /// <summary>Selects the fallback budget for the authentication kind.</summary>
    public RateLimitEndpointOptions? For(RateLimitAuthKind kind) =>
        kind == RateLimitAuthKind.Protected ? Protected : Anonymous;
}

/// <summary>
/// A rate limit budget for several endpoints. Declared once under <c>RateLimiting:Groups</c>, with the
/// member endpoints listed in <see cref="Members"/> as <c>{Controller}/{Action}</c> keys, e.g.
/// <c>{ "Shared": true, "Members": [ "Account/New", "Account/AddMember" ] }</c>.
/// </summary>
public sealed class RateLimitGroupOptions : RateLimitEndpointOptions
{
    /// <summary>
    /// Set true to share the budget, keyed <c>group:{name}</c>. Left false the group only fans its
    /// limits out to its members and each member keeps its own counter.
    /// </summary>
    public bool Shared { get; set; }

    /// <summary>Endpoint keys belonging to the group, e.g. <c>Account/New</c>; <c>*</c> matches any characters.</summary>
    public List<string> Members { get; set; } = new();
}
