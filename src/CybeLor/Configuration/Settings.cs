using System;
using System.Collections.Generic;
using System.Threading;

namespace CybeLor.Configuration;

/// <summary>
/// In-memory settings.
/// </summary>
public class Settings
{
	// Fields.
	readonly Lock syncLock = new();
	readonly Dictionary<SettingKey, object> values = new();


	/// <summary>
	/// Get value of setting, or its default value if it has not been set.
	/// </summary>
	/// <typeparam name="T">Type of value.</typeparam>
	/// <param name="key">Key of setting.</param>
	/// <returns>Value of setting.</returns>
	public T GetValueOrDefault<T>(SettingKey<T> key) where T : notnull
	{
		lock (this.syncLock)
			return this.values.TryGetValue(key, out var value) ? (T)value : key.DefaultValue;
	}


	/// <summary>
	/// Raised when value of setting has been changed.
	/// </summary>
	public event EventHandler<SettingChangedEventArgs>? SettingChanged;


	/// <summary>
	/// Set value of setting.
	/// </summary>
	/// <typeparam name="T">Type of value.</typeparam>
	/// <param name="key">Key of setting.</param>
	/// <param name="value">New value.</param>
	public void SetValue<T>(SettingKey<T> key, T value) where T : notnull
	{
		// update value
		lock (this.syncLock)
		{
			if (EqualityComparer<T>.Default.Equals(this.GetValueOrDefault(key), value))
				return;
			this.values[key] = value;
		}

		// raise event
		this.SettingChanged?.Invoke(this, new(key, value));
	}
}
