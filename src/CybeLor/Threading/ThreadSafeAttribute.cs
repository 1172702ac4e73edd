using System;

namespace CybeLor.Threading;

/// <summary>
/// Indicate that the member can be used by any thread.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
public class ThreadSafeAttribute : Attribute
{ }
