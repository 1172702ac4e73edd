using CybeLor;
using CybeLor.AppSuite;
using CybeLor.Logging;
using CybeLor.Threading;
using CybeLor.Threading.Tasks;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telemetry.Persistence;

/// <summary>
/// Implementation of <see cref="ITelemetryChannel"/>.
/// </summary>
sealed class PersistenceChannel : ITelemetryChannel, IDisposable
{
	// Constants.
	const string FileExtension = ".json.gz";
	/// <summary>
	/// Limit on the total bytes of saved files, including the one about to be written (10 × 1024 ×
	/// 1024).
	/// </summary>
	const long MaxLocalDataSize = 10485760L;


	// Static fields.
	static readonly FixedThreadsTaskFactory LocalDataTaskFactory = new(1, true);


	// Fields.
	IAppSuiteApplication app;
	Uri endpointAddress;
	readonly SemaphoreSlim fileAccessSemaphore;
	bool? isDeveloperMode;
	bool isDisposed;
	string localDataDirectory;
	readonly ILogger logger;
	readonly Lock syncLock;
	readonly List<ITelemetry> telemetries;


	/// <summary>
	/// Initialize new <see cref="PersistenceChannel"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	/// <param name="endpointAddress">Endpoint address.</param>
	/// <param name="localDataDirectory">Directory to store local data.</param>
	public PersistenceChannel(IAppSuiteApplication app, Uri endpointAddress, string localDataDirectory)
	{
		this.app = app;
		this.localDataDirectory = localDataDirectory;
		this.telemetries = new();
		this.syncLock = new();
		this.endpointAddress = endpointAddress;
		this.logger = app.LoggerFactory.CreateLogger<PersistenceChannel>();
		this.fileAccessSemaphore = new(1, 1);
	}


	// Delete files.
	void ClearFiles()
	{
		if (!Directory.Exists(this.localDataDirectory))
			return;
		var count = 0;
		foreach (var fileName in Directory.EnumerateFiles(this.localDataDirectory, $"*{FileExtension}"))
		{
			try
			{
				File.Delete(fileName);
				++count;
			}
			catch (Exception ex)
			{
				this.logger.LogWarning(ex, "Unable to delete telemetry file '{name}'", Path.GetFileName(fileName));
			}
		}
		this.logger.LogDebug("Clear {count} telemetry data", count);
	}


	// Delete oldest files until there is room for new file.
	[CalledOnBackgroundThread]
	void ClearFilesForSize(long newFileSize)
	{
		// Names start with ticks, so this order is oldest first, and the oldest files are deleted
		// first.
		var files = new DirectoryInfo(this.localDataDirectory).GetFiles($"*{FileExtension}").OrderBy(it => it.Name).ToArray();
		// The new file is counted before anything is deleted. For example, 9 MiB stored plus a 2
		// MiB file gives 11 MiB, so old files are removed until the total fits the limit.
		var remainingSize = files.Sum(it => it.Length) + newFileSize;
		foreach (var file in files)
		{
			if (remainingSize <= MaxLocalDataSize)
				break;
			// A file that cannot be deleted is skipped and its size stays in the total, so the
			// total can still be over the limit when the loop ends.
			try
			{
				var fileSize = file.Length;
				file.Delete();
				remainingSize -= fileSize;
				this.logger.LogWarning("Delete local telemetry file '{name}'", file.Name);
			}
			catch (Exception ex)
			{
				this.logger.LogError(ex, "Unable to delete exceeded local telemetry file '{name}'", file.Name);
			}
		}
	}


	// Delete all memory telemetries.
	void ClearMemoryTelemetries() =>
		this.telemetries.Clear();


	/// <summary>
	/// Get or set whether local developer mode is enabled or not.
	/// </summary>
	public bool? DeveloperMode
	{
		get => this.isDeveloperMode;
		set => this.isDeveloperMode = value;
	}


	/// <inheritdoc/>
	public void Dispose() =>
		this.syncLock.Lock(() =>
		{
			this.telemetries.Clear();
			this.isDisposed = true;
		});


	/// <summary>
	/// Get or set endpoint address.
	/// </summary>
	public string EndpointAddress
	{
		// Setting this replaces the address used by every later send. An invalid URI throws from
		// the constructor.
		get => this.endpointAddress.AbsoluteUri;
		set => this.endpointAddress = new(value);
	}


	// Flush telemetry data.
	public void Flush() =>
		this.SendPendingAsync(CancellationToken.None);


	/// <summary>
	/// Clear all telemetry data in memory and in local files.
	/// </summary>
	/// <returns>Task.</returns>
	public async Task FlushAsync()
	{
		// Despite its name, this method removes all buffered and saved data; nothing is sent.
		this.logger.LogWarning("Clear all telemetry data");
		this.syncLock.Lock(this.ClearMemoryTelemetries);
		await this.fileAccessSemaphore.WaitAsync();
		try
		{
			await LocalDataTaskFactory.StartNew(this.ClearFiles);
		}
		finally
		{
			this.fileAccessSemaphore.Release();
		}
	}


	// Flush data to endpoint.
	async Task<bool> FlushAsyncCore(byte[] serializedData, CancellationToken cancellationToken)
	{
		// check cancellation
		cancellationToken.ThrowIfCancellationRequested();
		try
		{
			// create request
			var request = new Transmission(this.endpointAddress, serializedData, "application/x-json-stream", "gzip", default);

			// send request
			if (this.app.IsDebugMode)
				this.logger.LogDebug("Send local telemetry data");
			var response = await request.SendAsync().WaitAsync(cancellationToken);
			// Only 200 and 206 count as delivered. Any other status, or a missing response, leaves
			// the data to be saved locally.
			if (response?.StatusCode is 200 or 206) // http://tools.ietf.org/html/rfc7231#section-6.3
			{
				// check response
				if (this.app.IsDebugMode)
					this.logger.LogDebug("Succeeded to send telemetry data to endpoint: {statusCode}", response.StatusCode);
				return true;
			}

			// failed
			this.logger.LogWarning("Response from endpoint: {statusCode}", response?.StatusCode ?? -1);
			return false;
		}
		catch (Exception ex)
		{
			// Cancellation is passed on to the caller so it can save the data. All other errors
			// become a false result.
			if (ex is OperationCanceledException)
				throw;
			this.logger.LogError(ex, "Failed to send telemetry data to endpoint");
			return false;
		}
	}


	// Read telemetry data from memory as locked.
	ITelemetry[]? ReadMemoriesAsLocked()
	{
		// check count
		if (this.telemetries.Count == 0)
			return null;

		// read data
		var data = this.telemetries.ToArray();
		// The buffer is emptied while the lock is held, so each item goes into exactly one batch.
		this.telemetries.Clear();
		return data;
	}


	// Get all local telemetry files in ascending order of name.
	string[] ReadLocalDataFileNames() =>
		Directory.Exists(this.localDataDirectory)
			? Directory.GetFiles(this.localDataDirectory, $"*{FileExtension}").OrderBy(it => it).ToArray()
			: Array.Empty<string>();


	// Save serialized data locally.
	async Task SaveLocalDataAsync(byte[] serializedData)
	{
		// wait
		await this.fileAccessSemaphore.WaitAsync();
		try
		{
			try
			{
				// prepare directory
				var filePath = Path.Combine(this.localDataDirectory, $"{DateTimeOffset.UtcNow.Ticks}-{Guid.NewGuid()}{FileExtension}");
				await LocalDataTaskFactory.StartNew(() =>
				{
					try
					{
						Directory.CreateDirectory(this.localDataDirectory);
					}
					catch (Exception ex)
					{
						this.logger.LogError(ex, "Unable to create telemetry data directory '{name}'", this.localDataDirectory);
						// Rethrown so the outer handler logs the failure and skips the write.
						throw;
					}
					this.ClearFilesForSize(serializedData.Length);
				});

				// write data
				await File.WriteAllBytesAsync(filePath, serializedData);
				this.logger.LogWarning("Save telemetry data to local ({name})", Path.GetFileName(filePath));
			}
			catch (Exception ex)
			{
				this.logger.LogError(ex, "Unable to save data telemetry data to local");
			}
		}
		finally
		{
			this.fileAccessSemaphore.Release();
		}
	}


	/// <inheritdoc/>
	public void Send(ITelemetry item)
	{
		this.syncLock.Lock(() =>
		{
			// Items that arrive after Dispose are dropped.
			if (!this.isDisposed)
				this.telemetries.Add(item);
		});
	}


	/// <summary>
	/// Send telemetry data in memory to endpoint.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of sending. The result will be True if data has been sent successfully.</returns>
	public async Task<bool> SendPendingAsync(CancellationToken cancellationToken)
	{
		// check parameter
		cancellationToken.ThrowIfCancellationRequested();

		// get data
		var data = this.syncLock.Lock(() => this.ReadMemoriesAsLocked());
		// Nothing is buffered, so there is nothing to send and this counts as success.
		if (data == null)
			return true;
		this.logger.LogDebug("Flush {count} telemetries", data.Length);

		// serialize
		var serializedData = await Task.Run(() => JsonSerializer.Serialize(data, true), cancellationToken);

		// try to send
		try
		{
			if (await this.FlushAsyncCore(serializedData, cancellationToken))
				return true;
		}
		catch (OperationCanceledException)
		{
			this.logger.LogWarning("Sending has been cancelled, save telemetry data to local");
			await this.SaveLocalDataAsync(serializedData);
			throw;
		}

		// save to local
		this.logger.LogWarning("No response from endpoint, save telemetry data to local");
		await this.SaveLocalDataAsync(serializedData);
		return false;
	}


	/// <summary>
	/// Send previously unsent telemetry data stored in local files.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task.</returns>
	public async Task SendStoredFilesAsync(CancellationToken cancellationToken)
	{
		// get local files
		string[] fileNames;
		await this.fileAccessSemaphore.WaitAsync(cancellationToken);
		try
		{
			fileNames = await LocalDataTaskFactory.StartNew(this.ReadLocalDataFileNames, cancellationToken);
		}
		finally
		{
			this.fileAccessSemaphore.Release();
		}
		if (fileNames.Length == 0)
			return;
		this.logger.LogDebug("Try to send {count} local telemetry data", fileNames.Length);

		// send
		foreach (var fileName in fileNames)
		{
			// Cancellation ends the whole loop and is rethrown. Other failures only skip the
			// current file.
			cancellationToken.ThrowIfCancellationRequested();
			try
			{
				// read file
				byte[] serializedData;
				await this.fileAccessSemaphore.WaitAsync(cancellationToken);
				try
				{
					// The file may already be gone if another instance sent and deleted it after
					// the names were read.
					if (!await LocalDataTaskFactory.StartNew(() => File.Exists(fileName), cancellationToken))
					{
						this.logger.LogDebug("'{name}' has been sent to endpoint by other instance", Path.GetFileName(fileName));
						continue;
					}
					serializedData = await File.ReadAllBytesAsync(fileName, cancellationToken);
				}
				finally
				{
					this.fileAccessSemaphore.Release();
				}

				// send
				if (!await this.FlushAsyncCore(serializedData, cancellationToken))
				{
					this.logger.LogWarning("Failed to send '{name}'", Path.GetFileName(fileName));
					// A file that fails to send is kept so a later call can try it again.
					continue;
				}

				// delete local file
				await this.fileAccessSemaphore.WaitAsync(cancellationToken);
				try
				{
					try
					{
						await LocalDataTaskFactory.StartNew(() => File.Delete(fileName), cancellationToken);
					}
					catch (Exception ex)
					{
						this.logger.LogWarning(ex, "Unable to delete '{name}'", Path.GetFileName(fileName));
					}
				}
				finally
				{
					this.fileAccessSemaphore.Release();
				}
				this.logger.LogDebug("Succeeded to send '{name}'", Path.GetFileName(fileName));
			}
			catch (Exception ex)
			{
				if (ex is OperationCanceledException)
					throw;
				this.logger.LogError(ex, "Unable to send local telemetry data '{name}'", Path.GetFileName(fileName));
			}
		}
	}
}
