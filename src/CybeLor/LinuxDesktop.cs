namespace CybeLor;

/// <summary>
/// Desktop environment of Linux.
/// </summary>
public enum LinuxDesktop
{
	/// <summary>
	/// Unknown.
	/// </summary>
	Unknown,
	/// <summary>
	/// Cinnamon.
	/// </summary>
	Cinnamon,
	/// <summary>
	/// GNOME.
	/// </summary>
	Gnome,
	/// <summary>
	/// KDE.
	/// </summary>
	KDE,
	/// <summary>
	/// MATE.
	/// </summary>
	Mate,
	/// <summary>
	/// Unity.
	/// </summary>
	Unity,
	/// <summary>
	/// Xfce.
	/// </summary>
	Xfce,
}
