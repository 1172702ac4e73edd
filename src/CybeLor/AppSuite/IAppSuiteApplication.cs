using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Reflection;
using System.Threading;

namespace CybeLor.AppSuite;

/// <summary>
/// Application of the suite.
/// </summary>
public interface IAppSuiteApplication : INotifyPropertyChanged
{
	/// <summary>
	/// Get assembly of application.
	/// </summary>
	Assembly Assembly { get; }


	/// <summary>
	/// Check whether current thread is the thread of application or not.
	/// </summary>
	/// <returns>True if current thread is the thread of application.</returns>
	bool CheckAccess();


	/// <summary>
	/// Check whether application is running in debug mode or not.
	/// </summary>
	bool IsDebugMode { get; }


	/// <summary>
	/// Check whether the user has agreed the privacy policy or not.
	/// </summary>
	bool IsPrivacyPolicyAgreed { get; }


	/// <summary>
	/// Check whether application has started shutting down or not.
	/// </summary>
	bool IsShutdownStarted { get; }


	/// <summary>
	/// Get logger factory.
	/// </summary>
	ILoggerFactory LoggerFactory { get; }


	/// <summary>
	/// Get name of application.
	/// </summary>
	string Name { get; }


	/// <summary>
	/// Get package name of application.
	/// </summary>
	string PackageName { get; }


	/// <summary>
	/// Get releasing type of application.
	/// </summary>
	ApplicationReleasingType ReleasingType { get; }


	/// <summary>
	/// Get path of root directory of private data.
	/// </summary>
	string RootPrivateDirectoryPath { get; }


	/// <summary>
	/// Get settings of application.
	/// </summary>
	Settings Settings { get; }


	/// <summary>
	/// Get synchronization context of the thread of application.
	/// </summary>
	SynchronizationContext SynchronizationContext { get; }
}
