// Stand-in for the Application Insights ingestion service: serves until stopped.
using Stubs;
using System;
using System.Threading;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new IngestionServer(port);
Console.WriteLine($"Ingestion stand-in listening at {server.Address}v2/track");
Thread.Sleep(Timeout.Infinite);
