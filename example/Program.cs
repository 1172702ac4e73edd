// The caller's side: sends usage data to the ingestion endpoint given as first argument, each
// further argument as an event.
using CybeLor.AppSuite;
using CybeLor.AppSuite.UsageData;
using Example;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

// set up application and manager
using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true).SetMinimumLevel(LogLevel.Trace));
var app = new ExampleApplication(loggerFactory);
var manager = new ExampleUsageManager(app, $"InstrumentationKey={Guid.NewGuid()};IngestionEndpoint={args[0]}");
await manager.InitializeAsync();

// track and flush
foreach (var eventName in args.Skip(1))
	manager.TrackEvent(eventName, null, null);
manager.TrackException(new InvalidOperationException("Example failure"), UsageSeverityLevel.Error, null);
manager.TrackMetric("StartupSeconds", 1.5, null);
manager.TrackScreenView("MainWindow", TimeSpan.FromSeconds(3), null);
await manager.FlushAsync();

// shut down
app.IsShutdownStarted = true;
await manager.FlushAsync();


/// <summary>
/// Usage manager of the example.
/// </summary>
sealed class ExampleUsageManager(IAppSuiteApplication app, string connectionString) : AzureAppInsightUsageManager(app, connectionString)
{ }
