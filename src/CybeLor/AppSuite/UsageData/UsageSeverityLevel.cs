namespace CybeLor.AppSuite.UsageData;

/// <summary>
/// Severity level of tracked exception.
/// </summary>
public enum UsageSeverityLevel
{
	/// <summary>
	/// Verbose.
	/// </summary>
	Verbose,
	/// <summary>
	/// Warning.
	/// </summary>
	Warning,
	/// <summary>
	/// Error.
	/// </summary>
	Error,
	/// <summary>
	/// Critical.
	/// </summary>
	Critical,
}
