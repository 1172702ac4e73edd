using System;
using System.Threading;

namespace CybeLor.Threading;

/// <summary>
/// Extensions for <see cref="System.Threading.Lock"/>.
/// </summary>
public static class LockExtensions
{
	/// <summary>
	/// Perform action while holding the lock.
	/// </summary>
	/// <param name="lockObject">Lock.</param>
	/// <param name="action">Action.</param>
	public static void Lock(this Lock lockObject, Action action)
	{
		using (lockObject.EnterScope())
			action();
	}


	/// <summary>
	/// Call function while holding the lock.
	/// </summary>
	/// <typeparam name="T">Type of result.</typeparam>
	/// <param name="lockObject">Lock.</param>
	/// <param name="func">Function.</param>
	/// <returns>Result of function.</returns>
	public static T Lock<T>(this Lock lockObject, Func<T> func)
	{
		using (lockObject.EnterScope())
			return func();
	}
}
