namespace CybeLor.AppSuite;

/// <summary>
/// Releasing type of application.
/// </summary>
public enum ApplicationReleasingType
{
	/// <summary>
	/// Development.
	/// </summary>
	Development,
	/// <summary>
	/// Preview.
	/// </summary>
	Preview,
	/// <summary>
	/// Stable.
	/// </summary>
	Stable,
}
