using System;

namespace CybeLor.Configuration;

/// <summary>
/// Data of <see cref="Settings.SettingChanged"/> event.
/// </summary>
/// <param name="key">Key of changed setting.</param>
/// <param name="value">New value.</param>
public class SettingChangedEventArgs(SettingKey key, object value) : EventArgs
{
	/// <summary>
	/// Get key of changed setting.
	/// </summary>
	public SettingKey Key { get; } = key;


	/// <summary>
	/// Get new value.
	/// </summary>
	public object Value { get; } = value;
}
