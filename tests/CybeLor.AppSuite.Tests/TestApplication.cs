using CybeLor.AppSuite;
using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CybeLor.AppSuite.Tests;

/// <summary>
/// Application for tests, with its private directory in a new temporary folder. A test is one
/// flow of the application, so every thread it resumes on counts as the application's.
/// </summary>
sealed class TestApplication : IAppSuiteApplication, IDisposable
{
	/// <inheritdoc/>
	public Assembly Assembly => typeof(TestApplication).Assembly;


	/// <inheritdoc/>
	public bool CheckAccess() => true;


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


	/// <summary>
	/// Get stored usage data files in ascending order of name.
	/// </summary>
	public string[] StoredFiles => Directory.Exists(this.StoredDataDirectory) ? Directory.GetFiles(this.StoredDataDirectory, "*.json.gz").Order().ToArray() : [];


	/// <inheritdoc/>
	public SynchronizationContext SynchronizationContext { get; } = new();
}
