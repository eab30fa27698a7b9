using System;

namespace ObvaRen.RateLimiting;

/// <summary>
/// Points a controller or action at a <c>RateLimiting:Groups</c> entry; on an action it wins over the
/// controller's.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RateLimitGroupAttribute : Attribute
{
    public RateLimitGroupAttribute(string name)
    {
        Name = name;
    }

    /// <summary>The key of the group under <c>RateLimiting:Groups</c>.</summary>
    public string Name { get; }
}
