using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.ComponentModel;

/// <summary>
/// Extensions for <see cref="INotifyPropertyChanged"/>.
/// </summary>
public static class NotifyPropertyChangedExtensions
{
	/// <summary>
	/// Wait until the condition holds, checking it at once and whenever the given property changes.
	/// </summary>
	/// <typeparam name="T">Type of object.</typeparam>
	/// <param name="obj">Object.</param>
	/// <param name="propertyName">Name of property to watch.</param>
	/// <param name="predicate">Condition to wait for.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of waiting.</returns>
	public static async Task WaitForPropertyChangeAsync<T>(this T obj, string propertyName, Func<T, bool> predicate, CancellationToken cancellationToken = default) where T : INotifyPropertyChanged
	{
		// wait for change
		var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == propertyName && predicate(obj))
				completionSource.TrySetResult();
		}
		obj.PropertyChanged += OnPropertyChanged;
		try
		{
			// complete at once when the condition already holds
			if (!predicate(obj))
				await completionSource.Task.WaitAsync(cancellationToken);
		}
		finally
		{
			obj.PropertyChanged -= OnPropertyChanged;
		}
	}
}
