using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace ObvaRen.RateLimiting;

/// <summary>
/// What the attributes of one controller action and its controller say about its rate limit.
/// </summary>
internal sealed class RateLimitActionMetadata
{
    /// <summary><c>{Controller}/{Action}</c>, e.g. <c>Account/EmailSignIn</c>.</summary>
    public string EndpointKey { get; private init; } = string.Empty;

    public string ControllerName { get; private init; } = string.Empty;

    /// <summary>True when <c>[DisableRateLimit]</c> is on the action or on its controller.</summary>
    public bool IsExempt { get; private init; }

    /// <summary><c>[RateLimit]</c> on the action method.</summary>
    public RateLimitAttribute? ActionAttribute { get; private init; }

    /// <summary><c>[RateLimit]</c> on the controller class.</summary>
    public RateLimitAttribute? ControllerAttribute { get; private init; }

    /// <summary>The name of <c>[RateLimitGroup]</c> on the action, else on its controller.</summary>
    public string? DeclaredGroup { get; private init; }

    /// <summary>Anonymous where the action or its controller carries <c>[AllowAnonymous]</c>.</summary>
    public RateLimitAuthKind AuthKind { get; private init; }

    public static RateLimitActionMetadata Create(ControllerActionDescriptor descriptor)
    {
        var method = descriptor.MethodInfo;
        var controller = descriptor.ControllerTypeInfo;

        return new RateLimitActionMetadata
        {
            EndpointKey = descriptor.ControllerName + "/" + descriptor.ActionName,
            ControllerName = descriptor.ControllerName,
            IsExempt = method.IsDefined(typeof(DisableRateLimitAttribute), true)
                || controller.IsDefined(typeof(DisableRateLimitAttribute), true),
            ActionAttribute = method.GetCustomAttribute<RateLimitAttribute>(true),
            ControllerAttribute = controller.GetCustomAttribute<RateLimitAttribute>(true),
            DeclaredGroup = (method.GetCustomAttribute<RateLimitGroupAttribute>(true)
                ?? controller.GetCustomAttribute<RateLimitGroupAttribute>(true))?.Name,
            AuthKind = method.IsDefined(typeof(AllowAnonymousAttribute), true)
                || controller.IsDefined(typeof(AllowAnonymousAttribute), true)
                    ? RateLimitAuthKind.Anonymous
                    : RateLimitAuthKind.Protected,
        };
    }
}
