using CybeLor.Configuration;

namespace CybeLor.AppSuite;

/// <summary>
/// Keys of settings of application.
/// </summary>
public static class SettingKeys
{
	/// <summary>
	/// Whether collecting usage data is allowed by the user or not.
	/// </summary>
	public static readonly SettingKey<bool> IsUsageDataCollectionAllowed = new(nameof(IsUsageDataCollectionAllowed), true);
}
