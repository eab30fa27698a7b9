/*
 * Controllers whose attributes give the resolver tests each case of the chain: limits on the class
 * and the action, an exemption, declared groups and anonymous access. LimitedController is the one
 * the host tests call over HTTP.
 */
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ObvaRen.RateLimiting.Tests;

[RateLimit(PermitLimit = 5)]
public sealed class ChainController : ControllerBase
{
    [RateLimit(PermitLimit = 2)]
    public void Both() { }

    public void Plain() { }

    [DisableRateLimit]
    public void Exempt() { }

    [RateLimitGroup("declared")]
    public void Declared() { }

    /// <summary>
    /// Names a group that no test configures.
    /// </summary>
    [RateLimitGroup("unknown")]
    public void Undeclared() { }
}

public sealed class PlainController : ControllerBase
{
    public void Plain() { }

    [AllowAnonymous]
    public void Open() { }
}

[AllowAnonymous]
public sealed class OpenController : ControllerBase
{
    public void Plain() { }
}

[DisableRateLimit]
public sealed class ExemptController : ControllerBase
{
    public void Plain() { }
}

[Route("[controller]/[action]")]
public sealed class LimitedController : ControllerBase
{
    /// <summary>
    /// Static so the count outlives the per-request controller instance; Interlocked keeps
    /// concurrent increments from being lost.
    /// </summary>
    public static int Calls;

    [HttpGet]
    [RateLimit(PermitLimit = 2, WindowSeconds = 3600)]
    public string Counted()
    {
        Interlocked.Increment(ref Calls);
        return "ok";
    }

    [HttpGet]
    public string AddMember() => "added";

    [HttpGet]
    public string RemoveMember() => "removed";
}
