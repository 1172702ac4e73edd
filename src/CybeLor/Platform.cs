using System;
using System.IO;
using System.Linq;

namespace CybeLor;

/// <summary>
/// Information of current platform.
/// </summary>
public static class Platform
{
	/// <summary>
	/// Check whether current OS is Linux or not.
	/// </summary>
	public static bool IsLinux => OperatingSystem.IsLinux();


	/// <summary>
	/// Check whether current OS is macOS or not.
	/// </summary>
	public static bool IsMacOS => OperatingSystem.IsMacOS();


	/// <summary>
	/// Check whether current OS is Windows or not.
	/// </summary>
	public static bool IsWindows => OperatingSystem.IsWindows();


	/// <summary>
	/// Get current desktop environment of Linux.
	/// </summary>
	public static LinuxDesktop LinuxDesktop { get; } = Global.Run(() =>
	{
		// XDG_CURRENT_DESKTOP is a colon-separated list such as "ubuntu:GNOME"
		foreach (var name in (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").Split(':'))
		{
			if (Enum.TryParse<LinuxDesktop>(name, true, out var desktop))
				return desktop;
		}
		return LinuxDesktop.Unknown;
	});


	/// <summary>
	/// Get current distribution of Linux.
	/// </summary>
	public static LinuxDistribution LinuxDistribution { get; } = Global.Run(() =>
	{
		// read ID from os-release
		const string osReleasePath = "/etc/os-release";
		if (!File.Exists(osReleasePath))
			return LinuxDistribution.Unknown;
		var id = File.ReadLines(osReleasePath).FirstOrDefault(it => it.StartsWith("ID="))?[3..].Trim('"', '\'');
		return Enum.TryParse<LinuxDistribution>(id, true, out var distribution) ? distribution : LinuxDistribution.Unknown;
	});
}
