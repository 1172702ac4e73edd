using System;

namespace CybeLor.Threading;

/// <summary>
/// Indicate that the method is called on background thread.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class CalledOnBackgroundThreadAttribute : Attribute
{ }
