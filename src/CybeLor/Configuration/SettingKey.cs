namespace CybeLor.Configuration;

/// <summary>
/// Key of setting.
/// </summary>
public abstract class SettingKey
{
	/// <summary>
	/// Initialize new <see cref="SettingKey"/> instance.
	/// </summary>
	/// <param name="name">Name of setting.</param>
	protected SettingKey(string name) =>
		this.Name = name;


	/// <summary>
	/// Get name of setting.
	/// </summary>
	public string Name { get; }
}


/// <summary>
/// Key of setting with value of type <typeparamref name="T"/>.
/// </summary>
/// <typeparam name="T">Type of value.</typeparam>
public class SettingKey<T> : SettingKey where T : notnull
{
	/// <summary>
	/// Initialize new <see cref="SettingKey{T}"/> instance.
	/// </summary>
	/// <param name="name">Name of setting.</param>
	/// <param name="defaultValue">Default value.</param>
	public SettingKey(string name, T defaultValue) : base(name) =>
		this.DefaultValue = defaultValue;


	/// <summary>
	/// Get default value.
	/// </summary>
	public T DefaultValue { get; }
}
