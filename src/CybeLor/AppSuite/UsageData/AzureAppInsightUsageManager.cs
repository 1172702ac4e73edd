/*
 * Collects usage telemetry (events, exceptions, metrics and screen views) and passes it to an
 * Application Insights TelemetryClient whose channel is a PersistenceChannel rooted in a private
 * directory. Collection is enabled only while the privacy policy is agreed and the usage-data
 * setting allows it, and both are re-evaluated from change events. InitializeAsync must finish
 * first: it waits briefly for a physical address, derives a user ID from it and builds the client,
 * and until then every Track method throws. The configuration, channel, client and in-flight flush
 * task are swapped under lockObject, and Track methods take a snapshot of the client under that
 * lock. A flush requested while offline is deferred and resumed by the network-connected
 * notification, and a flush during shutdown detaches and disposes the telemetry objects.
 */
using App.Localization;
using CybeLor.AppSuite.Net;
using CybeLor.Collections;
using CybeLor.ComponentModel;
using CybeLor.Configuration;
using CybeLor.Logging;
using CybeLor.Threading;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Telemetry.Persistence;

namespace CybeLor.AppSuite.UsageData;

/// <summary>
/// <see cref="IUsageManager"/> implementation based on Azure's Application Insight.
/// </summary>
public abstract class AzureAppInsightUsageManager : BaseApplicationObject<IAppSuiteApplication>, IUsageManager
{
	// Static fields.
	static volatile bool isDetailedLoggingEnabled;


	// Constants.
	static readonly string ClientId = Guid.NewGuid().ToString();


	// Fields.
	readonly string connectionString;
	/// <summary>
	/// In-flight SendPendingAsync task shared by concurrent FlushAsync calls so they await one
	/// send; it is reset to null only by the call whose task it still is.
	/// </summary>
	Task<bool>? flushingTask;
	/// <summary>
	/// Set when FlushAsync runs while offline; cleared when the network reconnects (which starts
	/// the flush) or when the telemetry objects are rebuilt.
	/// </summary>
	bool isFlushRequestedInSuspend;
	/// <summary>
	/// Volatile because Track methods read it from any thread without taking the lock.
	/// </summary>
	volatile bool isEnabled;
	/// <summary>
	/// Set only at the very end of InitializeAsync; VerifyInitialization checks it.
	/// </summary>
	volatile bool isInitialized;
	readonly string privateRootPath;
	/// <summary>
	/// Guards telemetryChannel, telemetryClient, telemetryConfiguration and flushingTask, which
	/// flushing, disabling and tracking replace or read from different threads.
	/// </summary>
	readonly Lock lockObject = new();
	PersistenceChannel? telemetryChannel;
	TelemetryClient? telemetryClient;
	TelemetryConfiguration? telemetryConfiguration;
	/// <summary>
	/// Uppercase hex SHA-256 of the primary MAC address, or null when none is available; then
	/// "default" is used for role instance and node name.
	/// </summary>
	string? userId;


	/// <summary>
	/// Initialize new <see cref="AzureAppInsightUsageManager"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	/// <param name="connectionString">Connection string of Azure's Application Insight.</param>
	protected AzureAppInsightUsageManager(IAppSuiteApplication app, string connectionString) : base(app)
	{
		// save connection string
		this.connectionString = connectionString;

		// check state
		privateRootPath = System.IO.Path.Combine(app.RootPrivateDirectoryPath, $".{app.PackageName}.UsageManager");
		// Both conditions must hold; either one alone leaves collection disabled.
		this.isEnabled = app.IsPrivacyPolicyAgreed && Settings.GetValueOrDefault(SettingKeys.IsUsageDataCollectionAllowed);
		if (IsEnabled)
			this.Logger.LogDebug("Setup asynchronously");

		// listen to events
		app.PropertyChanged += this.OnApplicationPropertyChanged;
		// SettingChanged may be raised on any thread, so the handler is posted to the owning
		// synchronization context when called off it.
		Settings.SettingChanged += (_, e) =>
		{
			if (this.CheckAccess())
				this.OnSettingChanged(e);
			else
				this.SynchronizationContext.Post(() => this.OnSettingChanged(e));
		};
		// Network notifications are handled directly on whatever thread raises them.
		NetworkManager.Default.PropertyChanged += (_, e) => this.OnNetworkManagerPropertyChanged(e);
	}


	// Calculate hash of mac address.
	string? CalculateMacAddressHash()
	{
		try
		{
			// A missing address gives null through ?., and IsNullOrEmpty treats null and
			// zero-length arrays alike.
			var bytes = NetworkManager.Default.PrimaryPhysicalAddress?.GetAddressBytes();
			if (bytes.IsNullOrEmpty())
			{
				this.Logger.LogWarning("Primary physical address of network information is empty");
				return null;
			}
			// Hashing the raw address bytes gives 32 bytes, so a 6-byte MAC becomes a 64-character
			// hex string.
			using var hashAlg = SHA256.Create();
			var hash = hashAlg.ComputeHash(bytes);
			return Convert.ToHexString(hash);
		}
		catch (Exception ex)
		{
			// Failures return null so the client is still built, only without a user ID.
			this.Logger.LogError(ex, "Failed to calculate hash of MAC address");
			return null;
		}
	}


	// Create telemetry client.
	[DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, "Microsoft.ApplicationInsights.Extensibility.Implementation.InternalContext", "Microsoft.ApplicationInsights")]
	[DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TelemetryContext))]
	void CreateTelemetryClientIfNeeded()
	{
		// Idempotent: an existing configuration means the client set is already built. Callers
		// hold lockObject.
		if (this.telemetryConfiguration is not null)
			return;
		this.telemetryConfiguration = TelemetryConfiguration.CreateDefault();
		this.telemetryConfiguration.ConnectionString = this.connectionString;
		// The channel reuses the endpoint the default channel derived from the connection string,
		// then replaces that default channel below.
		this.telemetryChannel = new PersistenceChannel(
			this.Application, 
			new Uri(this.telemetryConfiguration.TelemetryChannel.EndpointAddress), 
			privateRootPath);
		this.telemetryConfiguration.TelemetryChannel = this.telemetryChannel;
		this.telemetryClient = new TelemetryClient(telemetryConfiguration).Also(client =>
		{
			// setup user ID and session ID
			if (this.userId is not null)
				client.Context.User.Id = this.userId;
			// ClientId is static, so every client created in this process reports the same session
			// ID.
			client.Context.Session.Id = ClientId;

			// setup cloud role
			client.Context.Cloud.RoleName = this.Application.Name;
			client.Context.Cloud.RoleInstance = this.userId ?? "default";
			try
			{
				// Node name sits on a non-public Internal property, reached by reflection; the
				// DynamicDependency attributes keep those members from being trimmed. A failure is
				// only logged.
				var internalContext = typeof(TelemetryContext)
					.GetProperty("Internal", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(client.Context);
				internalContext?.GetType().GetProperty("NodeName")?.SetValue(internalContext, this.userId ?? "default");
			}
			catch (Exception ex)
			{
				this.Logger.LogWarning(ex, "Failed to set node name");
			}

			// setup component version
			client.Context.Component.Version = this.Application.Assembly.GetName().Version?.ToString();

			// setup OS
			client.Context.Device.OperatingSystem = Global.Run(() =>
			{
				// Checked in order; the first matching platform wins.
				if (Platform.IsWindows)
					return "Windows";
				if (Platform.IsMacOS)
					return "MacOS";
				if (Platform.IsLinux)
					return "Linux";
				return "Unknown";
			});
			if (Platform.IsLinux)
			{
				// Global properties are attached to every telemetry item sent through this client.
				client.Context.GlobalProperties["LinuxDesktop"] = Platform.LinuxDesktop.ToString();
				client.Context.GlobalProperties[StringTable.GetString23()] = Platform.LinuxDistribution.ToString();
			}
			client.Context.GlobalProperties["ReleasingType"] = this.Application.ReleasingType.ToString();
			client.Context.GlobalProperties["ProcessArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString();
		});
	}


	// Dispose telemetry configuration later when old channel has finished flushing.
	async Task DisposeTelemetryConfigurationLater()
	{
		// Before initialization there is nothing to replace.
		if (!this.isInitialized)
			return;
		TelemetryConfiguration? telemetryConfig;
		PersistenceChannel? oldChannel;
		// Under the lock the current objects are detached and a fresh set is built at once, so
		// Track calls keep finding a client; the deferred flag is cleared because the old channel
		// is flushed here.
		lock (this.lockObject)
		{
			oldChannel = this.telemetryChannel;
			telemetryConfig = this.telemetryConfiguration;
			this.isFlushRequestedInSuspend = false;
			this.telemetryConfiguration = null;
			this.telemetryClient = null;
			this.telemetryChannel = null;
			this.CreateTelemetryClientIfNeeded();
		}
		if (telemetryConfig is null)
			return;
		if (oldChannel is not null)
			await oldChannel.FlushAsync();
		telemetryConfig.Dispose();
	}


	/// <inheritdoc/>
	public async Task FlushAsync(CancellationToken cancellationToken = default)
	{
		// check state
		cancellationToken.ThrowIfCancellationRequested();
		// Local snapshots so that work outside the lock uses one consistent set of objects.
		TelemetryConfiguration? telemetryConfiguration = null;
		PersistenceChannel? telemetryChannel = null;
		var isShutdownStarted = false;
		// Returns the current client; during shutdown it also detaches all three fields, so this
		// call owns their disposal and later calls find no client.
		if (lockObject.Lock(() =>
		{
			telemetryConfiguration = this.telemetryConfiguration;
			telemetryChannel = this.telemetryChannel;
			var client = this.telemetryClient;
			if (this.Application.IsShutdownStarted)
			{
				this.telemetryClient = null;
				this.telemetryConfiguration = null;
				this.telemetryChannel = null;
				isShutdownStarted = true;
			}
			return client;
		}) is null)
		{
			// Reached before initialization or after a shutdown flush has already detached the
			// client.
			this.Logger.LogWarning("No client");
			return;
		}
		// A deferred flush is already pending and the reconnect handler will run it; during
		// shutdown that deferral is ignored.
		if (this.isFlushRequestedInSuspend && !isShutdownStarted)
		{
			this.Logger.LogWarning("Request to flush deferred because of network connection missing");
			return;
		}
		// Offline at shutdown nothing is sent, but the detached objects are still disposed.
		// Otherwise the flush is marked for the next reconnect.
		if (!NetworkManager.Default.IsNetworkConnected)
		{
			if (isShutdownStarted)
			{
				this.Logger.LogWarning("Shutting down and network connection missing, be sent before app exit may be lost");
				telemetryChannel?.Dispose();
				telemetryConfiguration?.Dispose();
			}
			else
			{
				this.Logger.LogWarning("No network connection");
				// OnNetworkManagerPropertyChanged picks this up on the next reconnect.
				this.isFlushRequestedInSuspend = true;
			}
			return;
		}

		// flush
		var flushingTask = lockObject.Lock(() =>
		{
			// During shutdown a new send always starts on the detached channel; otherwise an
			// existing in-flight send is reused. A null channel gives a completed true result.
			if (isShutdownStarted || this.flushingTask is null)
			{
				this.Logger.LogDebug("Start waiting for flushing channel");
				this.flushingTask = telemetryChannel?.SendPendingAsync(cancellationToken) ?? Task.FromResult(true);
			}
			else
				this.Logger.LogWarning("Waiting for previous flushing...");
			return this.flushingTask;
		});
		try
		{
			// A false result is logged but not thrown.
			if (await flushingTask!)
				this.Logger.LogDebug("Finish waiting for flushing channel");
			else
				this.Logger.LogError("Unable to flush telemetry channel");
		}
		catch (Exception ex)
		{
			// Cancellation is rethrown outside shutdown, as an OperationCanceledException carrying
			// the caller's token; during shutdown it is swallowed so disposal below still runs.
			if (ex is OperationCanceledException || flushingTask!.IsCanceled)
			{
				this.Logger.LogError("Telemetry flushing cancelled");
				if (!isShutdownStarted)
				{
					if (ex is OperationCanceledException)
						throw;
					else
						throw new OperationCanceledException(cancellationToken);
				}
			}
			else
				this.Logger.LogError(ex, "Failed to wait for flushing channel");
		}
		finally
		{
			// Only clears the task this call awaited, so a newer send started in the meantime
			// stays visible.
			lockObject.Lock(() =>
			{
				if (this.flushingTask == flushingTask)
					this.flushingTask = null;
			});
		}
		// Disposal happens only after the final send has completed or failed.
		if (isShutdownStarted)
		{
			this.Logger.LogWarning("Dispose Application Insights channel because of app shutting down");
			telemetryChannel?.Dispose();
			telemetryConfiguration?.Dispose();
		}
	}


	// Convert dictionary to readable string.
	static string DictionaryToString<T>(IDictionary<string, T>? values)
	{
		// Keys are sorted ordinally, so {b: 2, a: 1} becomes "{a: 1, b: 2}"; null or empty gives
		// "null".
		if (!values.IsNullOrEmpty())
			return $"{{{string.Join(", ", values.OrderBy(static kvp => kvp.Key, StringComparer.Ordinal).Select(static kvp => $"{kvp.Key}: {kvp.Value}"))}}}";
		return "null";
	}


	/// <inheritdoc/>
	public virtual async Task InitializeAsync(CancellationToken cancellationToken = default)
	{
		// check state
		if (this.isInitialized)
			return;
		// Must run on the owning thread.
		this.VerifyAccess();

		// wait for connectivity
		var networkManager = NetworkManager.Default;
		// Linked source, so it ends on either the caller's token or the 5-second timeout.
		using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
		try
		{
			// Completes once a primary physical address exists, which the user ID hash needs.
			await networkManager.WaitForPropertyChangeAsync(StringTable.GetString47(), nm => nm.PrimaryPhysicalAddress != null, timeoutCts.Token);
		}
		catch (OperationCanceledException)
		{
			// Only the caller's cancellation propagates; a timeout continues without an address,
			// giving a null user ID.
			if (cancellationToken.IsCancellationRequested)
				throw;
			this.Logger.LogWarning("Waiting for network connected has been cancelled");
		}

		// calculate hash if mac address
		this.userId = this.CalculateMacAddressHash();

		// prepare
		this.lockObject.Lock(this.CreateTelemetryClientIfNeeded);

		// queue sending stored data when connected to network
		if (this.IsEnabled && NetworkManager.Default.IsNetworkConnected)
			this.telemetryChannel?.SendStoredFilesAsync(CancellationToken.None);

		// complete
		this.isInitialized = true;
	}


	/// <summary>
	/// Flag whether detailed logs about usage data should be printed or not.
	/// </summary>
	[ThreadSafe]
	public static bool IsDetailedLoggingEnabled
	{
		// Static and volatile, so the flag applies to all instances and is read without locking.
		get => isDetailedLoggingEnabled;
		set => isDetailedLoggingEnabled = value;
	}


	// When property of network manager has been changed.
	void OnNetworkManagerPropertyChanged(PropertyChangedEventArgs e)
	{
		// Acts only when the connection becomes available and the app is not shutting down.
		if (e.PropertyName == nameof(NetworkManager.IsNetworkConnected) && NetworkManager.Default.IsNetworkConnected && !this.Application.IsShutdownStarted)
		{
			// The flag is cleared before calling FlushAsync, otherwise that call would return
			// early on the deferred check.
			if (this.isFlushRequestedInSuspend)
			{
				this.Logger.LogWarning("Start flushing for network connected broadcast");
				this.isFlushRequestedInSuspend = false;
				_ = this.FlushAsync();
			}
			if (this.IsEnabled)
				this.telemetryChannel?.SendStoredFilesAsync(CancellationToken.None);
		}
	}


	// When application property changed.
	void OnApplicationPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only a false-to-true change raises PropertyChanged here and starts uploading stored
		// files.
		if (e.PropertyName == nameof(IAppSuiteApplication.IsPrivacyPolicyAgreed))
		{
			var oldIsEnabled = this.IsEnabled;
			this.isEnabled = this.Application.IsPrivacyPolicyAgreed && this.Settings.GetValueOrDefault(SettingKeys.IsUsageDataCollectionAllowed);
			if (!oldIsEnabled && this.IsEnabled)
			{
				this.Logger.LogDebug("Setup asynchronously");
				this.PropertyChanged?.Invoke(this, new(nameof(IsEnabled)));
				if (NetworkManager.Default.IsNetworkConnected)
					this.telemetryChannel?.SendStoredFilesAsync(CancellationToken.None);
			}
		}
	}


	// When setting changed.
	void OnSettingChanged(SettingChangedEventArgs e)
	{
		if (e.Key == SettingKeys.IsUsageDataCollectionAllowed)
		{
			var oldIsEnabled = this.IsEnabled;
			// The new setting value is cast to bool and combined with the privacy agreement.
			this.isEnabled = (bool)e.Value && this.Application.IsPrivacyPolicyAgreed;
			// Only real transitions raise PropertyChanged.
			if (oldIsEnabled != this.IsEnabled)
			{
				if (this.IsEnabled)
				{
					this.Logger.LogDebug("Setup asynchronously");
					if (NetworkManager.Default.IsNetworkConnected)
						this.telemetryChannel?.SendStoredFilesAsync(CancellationToken.None);
				}
				else
				{
					this.Logger.LogWarning("Application Insights has been disabled");
					// Disabling rebuilds the telemetry objects and disposes the old ones after
					// their flush, without awaiting.
					_ = this.DisposeTelemetryConfigurationLater();
				}
				this.PropertyChanged?.Invoke(this, new(nameof(IsEnabled)));
			}
		}
	}


	/// <inheritdoc/>
	public event PropertyChangedEventHandler? PropertyChanged;


	/// <inheritdoc/>
	[ThreadSafe]
	public bool IsEnabled { get => this.isEnabled; }


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackEvent(string eventName, IDictionary<string, string>? properties, IDictionary<string, double>? metrics)
	{
		// verify state
		this.VerifyInitialization();
		// Disabled collection drops the event silently; the client snapshot is taken under the
		// lock because flushing or disabling can replace it, and it is null after a shutdown
		// flush.
		if (!this.IsEnabled)
			return;
		var telemetryClient = this.lockObject.Lock(() => this.telemetryClient);
		if (telemetryClient is null)
			return;

		// log message
		if (this.Application.IsDebugMode)
		{
			// Detailed logging prints the sorted dictionaries; otherwise only their entry counts
			// appear, 0 for null.
			if (IsDetailedLoggingEnabled)
				this.Logger.LogTrace("Track event '{eventName}' with {properties}, {metrics}", 
					eventName, 
					DictionaryToString(properties), 
					DictionaryToString(metrics));
			else
				this.Logger.LogTrace("Track event '{eventName}' with {properties}, {metrics}", 
					eventName, 
					properties?.Count ?? 0, 
					metrics?.Count ?? 0);
		}

		// track event
		telemetryClient.TrackEvent(eventName, properties, metrics);
	}


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackException(Exception exception, UsageSeverityLevel severityLevel, IDictionary<string, string>? properties)
	{
		// verify state
		this.VerifyInitialization();
		if (!this.IsEnabled)
			return;
		var telemetryClient = this.lockObject.Lock(() => this.telemetryClient);
		if (telemetryClient is null)
			return;

		// convert to Application Insights exception telemetry
		var exTelemetry = new ExceptionTelemetry(exception);
		// Any level other than Warning, Error or Critical is sent as Verbose.
		exTelemetry.SeverityLevel = severityLevel switch
		{
			UsageSeverityLevel.Warning => SeverityLevel.Warning,
			UsageSeverityLevel.Error => SeverityLevel.Error,
			UsageSeverityLevel.Critical => SeverityLevel.Critical,
			_ => SeverityLevel.Verbose,
		};
		// Caller properties are copied onto the telemetry item; null adds nothing.
		if (properties is not null)
		{
			foreach (var (key, value) in properties)
				exTelemetry.Properties[key] = value;
		}

		// log message
		if (this.Application.IsDebugMode)
		{
			if (IsDetailedLoggingEnabled)
				this.Logger.LogTrace("Track exception '{exceptionType}' (severity: {severityLevel}) with {properties}", exception.GetType().Name, severityLevel, DictionaryToString(properties));
			else
				this.Logger.LogTrace("Track exception '{exceptionType}' (severity: {severityLevel}) with {properties}", exception.GetType().Name, severityLevel, properties?.Count ?? 0);
		}

		// track exception
		telemetryClient.TrackException(exTelemetry);
	}


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackMetric(string metricName, double value, IDictionary<string, string>? properties)
	{
		// verify state
		this.VerifyInitialization();
		if (!this.IsEnabled)
			return;
		var telemetryClient = this.lockObject.Lock(() => this.telemetryClient);
		if (telemetryClient is null)
			return;

		// convert to Application Insights metric telemetry
		var metricTelemetry = new MetricTelemetry(metricName, value);
		// Same copying as for exceptions; the metric value itself is set by the constructor.
		if (properties is not null)
		{
			foreach (var (key, propertyValue) in properties)
				metricTelemetry.Properties[key] = propertyValue;
		}

		// log message
		if (this.Application.IsDebugMode)
		{
			if (IsDetailedLoggingEnabled)
				this.Logger.LogTrace("Track metric '{metricName}' with value {value} and {properties}", metricName, value, DictionaryToString(properties));
			else
				this.Logger.LogTrace("Track metric '{metricName}' with value {value} and {properties}", metricName, value, properties?.Count ?? 0);
		}

		// track metric
		telemetryClient.TrackMetric(metricTelemetry);
	}


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackScreenView(string screenName, TimeSpan? duration, IDictionary<string, string>? properties)
	{
		// verify state
		this.VerifyInitialization();
		if (!this.IsEnabled)
			return;
		var telemetryClient = this.lockObject.Lock(() => this.telemetryClient);
		if (telemetryClient is null)
			return;

		// convert to Application Insights page view telemetry
		var pageTelemetry = new PageViewTelemetry(screenName);
		// Duration is set only when supplied.
		if (duration != null)
			pageTelemetry.Duration = duration.Value;
		if (properties is not null)
		{
			foreach (var (key, value) in properties)
				pageTelemetry.Properties[key] = value;
		}

		// log message
		if (this.Application.IsDebugMode)
		{
			if (IsDetailedLoggingEnabled)
				this.Logger.LogTrace("Track screen '{screenName}' with {duration} and {properties}", screenName, duration, DictionaryToString(properties));
			else
				this.Logger.LogTrace("Track screen '{screenName}' with {duration} and {properties}", screenName, duration, properties?.Count ?? 0);
		}

		// track page view
		telemetryClient.TrackPageView(pageTelemetry);
	}


	// Verify whether manager has been initialized or not.
	[ThreadSafe]
	protected void VerifyInitialization()
	{
		// Thrown from every Track method called before InitializeAsync completes.
		if (!this.isInitialized)
			throw new InvalidOperationException("Manager not initialized yet.");
	}
}
