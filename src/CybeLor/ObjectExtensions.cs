using System;

namespace CybeLor;

/// <summary>
/// Extensions for all objects.
/// </summary>
public static class ObjectExtensions
{
	/// <summary>
	/// Perform action on the object and return the object.
	/// </summary>
	/// <typeparam name="T">Type of object.</typeparam>
	/// <param name="obj">Object.</param>
	/// <param name="action">Action.</param>
	/// <returns>Same object.</returns>
	public static T Also<T>(this T obj, Action<T> action)
	{
		action(obj);
		return obj;
	}
}
