using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ObvaRen.RateLimiting.Example;

/// <summary>One action for each way a limit is set; the budgets are in appsettings.json.</summary>
[ApiController]
[Route("[controller]/[action]")]
public sealed class AccountController : ControllerBase
{
    /// <summary>Limited by <c>AuthKinds:Anonymous</c>.</summary>
    [AllowAnonymous]
    [HttpGet]
    public string EmailSignIn() => "signed in";

    /// <summary>Shares the <c>members</c> group's budget with <see cref="RemoveMember"/>.</summary>
    [HttpGet]
    public string AddMember() => "member added";

    [HttpGet]
    public string RemoveMember() => "member removed";

    [DisableRateLimit]
    [HttpGet]
    public string Status() => "ok";

    [RateLimit(PermitLimit = 2, WindowSeconds = 30, Algorithm = RateLimitAlgorithm.SlidingWindow)]
    [HttpGet]
    public string New() => "account created";
}
