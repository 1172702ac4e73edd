using System;
using System.Threading;

namespace CybeLor.Threading;

/// <summary>
/// Extensions for <see cref="SynchronizationContext"/>.
/// </summary>
public static class SynchronizationContextExtensions
{
	/// <summary>
	/// Post action to the synchronization context asynchronously.
	/// </summary>
	/// <param name="synchronizationContext">Synchronization context.</param>
	/// <param name="action">Action.</param>
	public static void Post(this SynchronizationContext synchronizationContext, Action action) =>
		synchronizationContext.Post(static state => ((Action)state!)(), action);
}
