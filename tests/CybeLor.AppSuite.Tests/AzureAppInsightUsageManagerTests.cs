using CybeLor.AppSuite.UsageData;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace CybeLor.AppSuite.Tests;

/// <summary>
/// Tests of <see cref="AzureAppInsightUsageManager"/>.
/// </summary>
public class AzureAppInsightUsageManagerTests
{
	// Manager as an application subclasses it.
	sealed class TestUsageManager(IAppSuiteApplication app, string connectionString) : AzureAppInsightUsageManager(app, connectionString)
	{ }


	// Connection string whose ingestion endpoint is a closed port of this machine.
	static string ClosedEndpointConnectionString()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return $"InstrumentationKey={Guid.NewGuid()};IngestionEndpoint=http://localhost:{port}/";
	}


	[Fact]
	public async Task UnsentBatchIsStoredLocally()
	{
		using var app = new TestApplication();
		var manager = new TestUsageManager(app, ClosedEndpointConnectionString());
		await manager.InitializeAsync();
		manager.TrackEvent("Opened", null, null);
		await manager.FlushAsync();
		Assert.Single(Directory.GetFiles(app.StoredDataDirectory, "*.json.gz"));
	}


	[Fact]
	public void TrackBeforeInitializationThrows()
	{
		using var app = new TestApplication();
		var manager = new TestUsageManager(app, ClosedEndpointConnectionString());
		Assert.Throws<InvalidOperationException>(() => manager.TrackEvent("Opened", null, null));
	}
}
