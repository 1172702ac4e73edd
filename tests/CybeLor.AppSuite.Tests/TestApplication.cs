using CybeLor.AppSuite;
using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;

namespace CybeLor.AppSuite.Tests;

/// <summary>
/// Application for tests, with its private directory in a new temporary folder.
/// </summary>
sealed class TestApplication : IAppSuiteApplication, IDisposable
{
	// Fields.
	readonly int threadId = Environment.CurrentManagedThreadId;


	/// <inheritdoc/>
	public Assembly Assembly => typeof(TestApplication).Assembly;


	/// <inheritdoc/>
	public bool CheckAccess() =>
		Environment.CurrentManagedThreadId == this.threadId;


	/// <inheritdoc/>
	public void Dispose() =>
		Directory.Delete(this.RootPrivateDirectoryPath, true);


	/// <inheritdoc/>
	public bool IsDebugMode { get; init; }


	/// <inheritdoc/>
	public bool IsPrivacyPolicyAgreed { get; init; } = true;


	/// <inheritdoc/>
	public bool IsShutdownStarted { get; set; }


	/// <inheritdoc/>
	public ILoggerFactory LoggerFactory { get; init; } = NullLoggerFactory.Instance;


	/// <inheritdoc/>
	public string Name => "Test";


	/// <inheritdoc/>
	public string PackageName => "Test.App";


	/// <inheritdoc/>
	public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }


	/// <inheritdoc/>
	public ApplicationReleasingType ReleasingType => ApplicationReleasingType.Development;


	/// <inheritdoc/>
	public string RootPrivateDirectoryPath { get; } = Directory.CreateTempSubdirectory().FullName;


	/// <inheritdoc/>
	public Settings Settings { get; } = new();


	/// <summary>
	/// Get directory of stored usage data.
	/// </summary>
	public string StoredDataDirectory => Path.Combine(this.RootPrivateDirectoryPath, $".{this.PackageName}.UsageManager");


	/// <inheritdoc/>
	public SynchronizationContext SynchronizationContext { get; } = new();
}
