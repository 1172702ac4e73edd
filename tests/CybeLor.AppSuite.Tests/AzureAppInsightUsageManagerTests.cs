using CybeLor.AppSuite.Net;
using CybeLor.AppSuite.UsageData;
using Stubs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace CybeLor.AppSuite.Tests;

/// <summary>
/// Tests of <see cref="AzureAppInsightUsageManager"/> against the stand-in ingestion service.
/// </summary>
public class AzureAppInsightUsageManagerTests
{
	// Manager as an application subclasses it.
	sealed class TestUsageManager(IAppSuiteApplication app, string address) : AzureAppInsightUsageManager(app, $"InstrumentationKey={Guid.NewGuid()};IngestionEndpoint={address}")
	{ }


	// Create and initialize manager which sends to the address.
	static async Task<TestUsageManager> InitializeManagerAsync(TestApplication app, string address)
	{
		var manager = new TestUsageManager(app, address);
		// Track calls before initialization are expected to throw (see
		// TrackBeforeInitializationThrows), so this helper always initializes before returning the
		// manager.
		await manager.InitializeAsync();
		return manager;
	}


	// Descriptions of the items that the stand-in has received.
	static string[] Received(IngestionServer server) =>
		server.Items.Select(IngestionServer.Describe).ToArray();


	// Store one batch with the event through a manager whose endpoint nothing listens at.
	static async Task<TestUsageManager> StoreEventAsync(TestApplication app, string eventName)
	{
		string address;
		// The server is disposed right after its address is taken, so nothing listens there. The
		// flush then cannot deliver, and callers expect the batch to appear in app.StoredFiles.
		using (var server = new IngestionServer())
			address = server.Address;
		var manager = await InitializeManagerAsync(app, address);
		manager.TrackEvent(eventName, null, null);
		await manager.FlushAsync();
		return manager;
	}


	// Wait for background work of the manager.
	static async Task WaitUntilAsync(Func<bool> condition)
	{
		// Polls at most 200 times at 50 ms, about 10 seconds. The final assert makes a timeout
		// fail the test instead of returning quietly.
		for (var i = 0; i < 200 && !condition(); ++i)
			await Task.Delay(50);
		Assert.True(condition());
	}


	/// <summary>
	/// Each case switches off exactly one of the two conditions, and both cases are expected to
	/// leave IsEnabled false with no item received.
	/// </summary>
	[Theory]
	[InlineData(false, true)]
	[InlineData(true, false)]
	public async Task DisabledManagerSendsNothing(bool isPrivacyPolicyAgreed, bool isUsageDataCollectionAllowed)
	{
		using var server = new IngestionServer();
		using var app = new TestApplication { IsPrivacyPolicyAgreed = isPrivacyPolicyAgreed };
		app.Settings.SetValue(SettingKeys.IsUsageDataCollectionAllowed, isUsageDataCollectionAllowed);
		var manager = await InitializeManagerAsync(app, server.Address);
		manager.TrackEvent("Opened", null, null);
		manager.TrackMetric("Load", 1, null);
		await manager.FlushAsync();
		Assert.False(manager.IsEnabled);
		Assert.Empty(server.Items);
	}


	[Fact]
	public async Task DetailedLoggingShowsContents()
	{
		var logLines = new LogLines();
		using var app = new TestApplication { IsDebugMode = true, LoggerFactory = logLines };
		var manager = await InitializeManagerAsync(app, "http://localhost/");
		var properties = new Dictionary<string, string> { ["b"] = "2", ["a"] = "1" };
		// The flag is static, so it is switched back off before the second call to keep later
		// logging brief. With it on, the properties are logged sorted ("b" was added first but
		// appears after "a") and null metrics show as null. With it off, only counts are logged: 2
		// properties and 0 metrics.
		AzureAppInsightUsageManager.IsDetailedLoggingEnabled = true;
		manager.TrackEvent("Opened", properties, null);
		AzureAppInsightUsageManager.IsDetailedLoggingEnabled = false;
		manager.TrackEvent("Saved", properties, null);
		Assert.Contains("Track event 'Opened' with {a: 1, b: 2}, null", logLines);
		Assert.Contains("Track event 'Saved' with 2, 0", logLines);
	}


	[Fact]
	public async Task SettingClearsStoredDataWhenTurnedOffAndSendsItWhenTurnedOn()
	{
		// turn off after data was stored
		using var app = new TestApplication();
		var manager = await StoreEventAsync(app, "Stored");
		var storedFile = Assert.Single(app.StoredFiles);
		var storedData = File.ReadAllBytes(storedFile);
		var changedProperties = new List<string?>();
		manager.PropertyChanged += (_, e) => changedProperties.Add(e.PropertyName);
		// Turning the setting off is expected to raise exactly one PropertyChanged, for IsEnabled.
		// It is also expected to delete stored files in the background, hence the wait.
		app.Settings.SetValue(SettingKeys.IsUsageDataCollectionAllowed, false);
		Assert.Equal([nameof(IUsageManager.IsEnabled)], changedProperties);
		await WaitUntilAsync(() => app.StoredFiles.Length == 0);

		// turn on while data of an earlier run is stored
		using var server = new IngestionServer();
		var onlineManager = await InitializeManagerAsync(app, server.Address);
		// The saved bytes are written back after the new manager is initialized, so they look like
		// data left by an earlier run. Turning the setting on is then expected to send them to the
		// new server and remove the file.
		File.WriteAllBytes(storedFile, storedData);
		app.Settings.SetValue(SettingKeys.IsUsageDataCollectionAllowed, true);
		await WaitUntilAsync(() => app.StoredFiles.Length == 0);
		Assert.Equal(["Event Stored"], Received(server));
	}


	[Fact]
	public async Task ShutdownFlushSendsBufferedDataAndDropsLaterData()
	{
		using var server = new IngestionServer();
		using var app = new TestApplication();
		var manager = await InitializeManagerAsync(app, server.Address);
		manager.TrackEvent("Closing", null, null);
		// Shutdown is marked after "Closing" is buffered. The next flush is expected to still send
		// it, while "Closed", tracked after shutdown, is expected to be dropped.
		app.IsShutdownStarted = true;
		await manager.FlushAsync();
		manager.TrackEvent("Closed", null, null);
		await manager.FlushAsync();
		Assert.Equal(["Event Closing"], Received(server));
	}


	[Fact]
	public async Task StoredDataIsCappedByDeletingOldestFiles()
	{
		// files of 4, 3 and 3 MiB fill the 10 MiB cap
		using var app = new TestApplication();
		Directory.CreateDirectory(app.StoredDataDirectory);
		var sizes = new[] { 4, 3, 3 };
		for (var i = 0; i < sizes.Length; ++i)
		{
			using var stream = File.Create(Path.Combine(app.StoredDataDirectory, $"{i + 1}-old.json.gz"));
			// Shifting by 20 turns MiB into bytes: for example, 4 << 20 = 4,194,304. The three
			// files total exactly 10 MiB.
			stream.SetLength(sizes[i] << 20);
		}
		var oldFiles = app.StoredFiles;
		await StoreEventAsync(app, "Opened");
		var files = app.StoredFiles;
		// Compared in the order app.StoredFiles gives. Storing one more batch is expected to
		// delete only the oldest file ("1-old"), leaving files 2 and 3 first and the new file
		// last, three files in all.
		Assert.Equal(oldFiles[1..], files[..2]);
		Assert.Equal(3, files.Length);
	}


	[Fact]
	public async Task TrackedItemsArriveWithContext()
	{
		using var server = new IngestionServer();
		using var app = new TestApplication();
		var manager = await InitializeManagerAsync(app, server.Address);
		manager.TrackEvent("Opened", new Dictionary<string, string> { ["Source"] = "Menu" }, new Dictionary<string, double> { ["Count"] = 2 });
		manager.TrackException(new InvalidOperationException(), UsageSeverityLevel.Error, null);
		manager.TrackException(new ArgumentException(), UsageSeverityLevel.Verbose, null);
		manager.TrackMetric("Load", 1.5, null);
		manager.TrackScreenView("Main", TimeSpan.FromSeconds(3), null);
		await manager.FlushAsync();
		Assert.Equal([
			"Event Opened",
			"Exception System.InvalidOperationException (Error)",
			"Exception System.ArgumentException (Verbose)",
			"Metric Load = 1.5",
			"PageView Main (00:00:03)",
		], Received(server));
		var eventData = server.Items[0].GetProperty("data").GetProperty("baseData");
		Assert.Equal("Menu", eventData.GetProperty("properties").GetProperty("Source").GetString());
		Assert.Equal(2, eventData.GetProperty("measurements").GetProperty("Count").GetDouble());

		// context
		var tags = server.Items.Select(it => it.GetProperty("tags")).ToArray();
		// Every item sent by one manager is expected to carry the same session id.
		Assert.Single(tags.Select(it => it.GetProperty("ai.session.id").GetString()).Distinct());
		var address = NetworkManager.Default.PrimaryPhysicalAddress?.GetAddressBytes();
		// The user id is expected to be the uppercase hex SHA-256 of the primary interface's
		// physical address. The check is skipped when there is no such address or it is empty.
		if (address is { Length: > 0 })
			Assert.Equal(Convert.ToHexString(SHA256.HashData(address)), tags[0].GetProperty("ai.user.id").GetString());
	}


	[Fact]
	public void TrackBeforeInitializationThrows()
	{
		using var app = new TestApplication();
		// Deliberately left uninitialized, so every Track method is expected to throw.
		var manager = new TestUsageManager(app, "http://localhost/");
		Assert.Throws<InvalidOperationException>(() => manager.TrackEvent("Opened", null, null));
		Assert.Throws<InvalidOperationException>(() => manager.TrackException(new Exception(), UsageSeverityLevel.Error, null));
		Assert.Throws<InvalidOperationException>(() => manager.TrackMetric("Load", 1, null));
		Assert.Throws<InvalidOperationException>(() => manager.TrackScreenView("Main", null, null));
	}


	[Fact]
	public async Task UnsentDataIsStoredAndSentByNextInitialization()
	{
		using var app = new TestApplication();
		await StoreEventAsync(app, "Opened");
		Assert.Single(app.StoredFiles);
		using var server = new IngestionServer();
		await InitializeManagerAsync(app, server.Address);
		// Initializing the next manager is expected to send the stored batch and then delete its
		// file. Both happen in the background, hence the wait.
		await WaitUntilAsync(() => app.StoredFiles.Length == 0);
		Assert.Equal(["Event Opened"], Received(server));
	}
}
