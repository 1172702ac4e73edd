namespace CybeLor;

/// <summary>
/// Distribution of Linux.
/// </summary>
public enum LinuxDistribution
{
	/// <summary>
	/// Unknown.
	/// </summary>
	Unknown,
	/// <summary>
	/// Arch Linux.
	/// </summary>
	Arch,
	/// <summary>
	/// Debian.
	/// </summary>
	Debian,
	/// <summary>
	/// Fedora.
	/// </summary>
	Fedora,
	/// <summary>
	/// Ubuntu.
	/// </summary>
	Ubuntu,
}
