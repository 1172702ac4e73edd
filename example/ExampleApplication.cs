using CybeLor.AppSuite;
using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Example;

/// <summary>
/// Application which sends its usage data through the library.
/// </summary>
sealed class ExampleApplication : IAppSuiteApplication
{
	// Fields.
	readonly int threadId = Environment.CurrentManagedThreadId;


	/// <summary>
	/// Initialize new <see cref="ExampleApplication"/> instance.
	/// </summary>
	/// <param name="loggerFactory">Logger factory.</param>
	public ExampleApplication(ILoggerFactory loggerFactory) =>
		this.LoggerFactory = loggerFactory;


	/// <inheritdoc/>
	public Assembly Assembly => typeof(ExampleApplication).Assembly;


	/// <inheritdoc/>
	public bool CheckAccess() =>
		Environment.CurrentManagedThreadId == this.threadId;


	/// <inheritdoc/>
	public bool IsDebugMode => true;


	/// <inheritdoc/>
	public bool IsPrivacyPolicyAgreed => true;


	/// <inheritdoc/>
	public bool IsShutdownStarted { get; set; }


	/// <inheritdoc/>
	public ILoggerFactory LoggerFactory { get; }


	/// <inheritdoc/>
	public string Name => "Example";


	/// <inheritdoc/>
	public string PackageName => "CybeLor.Example";


	/// <inheritdoc/>
	public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }


	/// <inheritdoc/>
	public ApplicationReleasingType ReleasingType => ApplicationReleasingType.Development;


	/// <inheritdoc/>
	public string RootPrivateDirectoryPath => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);


	/// <inheritdoc/>
	public Settings Settings { get; } = new();


	/// <inheritdoc/>
	public SynchronizationContext SynchronizationContext { get; } = new();
}
