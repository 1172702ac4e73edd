using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CybeLor.Collections;

/// <summary>
/// Extensions for collections.
/// </summary>
public static class CollectionExtensions
{
	/// <summary>
	/// Check whether the collection is null or empty.
	/// </summary>
	/// <typeparam name="T">Type of element.</typeparam>
	/// <param name="collection">Collection.</param>
	/// <returns>True if the collection is null or empty.</returns>
	public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this ICollection<T>? collection) =>
		collection is null || collection.Count == 0;
}
