using System;

namespace CybeLor;

/// <summary>
/// Global functions.
/// </summary>
public static class Global
{
	/// <summary>
	/// Run given function and get its result.
	/// </summary>
	/// <typeparam name="T">Type of result.</typeparam>
	/// <param name="func">Function.</param>
	/// <returns>Result of function.</returns>
	public static T Run<T>(Func<T> func) => func();
}
