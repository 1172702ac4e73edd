// Stand-in for the Application Insights ingestion service: takes POST /v2/track (gzip, one JSON
// item a line), prints one line per item and answers as the service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs;

/// <summary>
/// Stand-in for the ingestion service on <see cref="HttpListener"/>.
/// </summary>
public sealed class IngestionServer : IDisposable
{
	// Fields.
	readonly List<JsonElement> items = new();
	readonly HttpListener listener = new();
	readonly Lock syncLock = new();


	/// <summary>
	/// Start serving at http://localhost:<paramref name="port"/>/, on a free port when 0.
	/// </summary>
	/// <param name="port">Port.</param>
	public IngestionServer(int port = 0)
	{
		if (port == 0)
		{
			var tcpListener = new TcpListener(IPAddress.Loopback, 0);
			tcpListener.Start();
			port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
			tcpListener.Stop();
		}
		this.Address = $"http://localhost:{port}/";
		this.listener.Prefixes.Add(this.Address);
		this.listener.Start();
		_ = this.ServeAsync();
	}


	/// <summary>
	/// Get address served.
	/// </summary>
	public string Address { get; }


	/// <summary>
	/// Describe item in one line: its type and name.
	/// </summary>
	/// <param name="item">Item as sent.</param>
	/// <returns>Description.</returns>
	public static string Describe(JsonElement item)
	{
		var data = item.GetProperty("data");
		var baseType = data.GetProperty("baseType").GetString();
		var baseData = data.GetProperty("baseData");
		return baseType switch
		{
			"EventData" => $"Event {baseData.GetProperty("name")}",
			"ExceptionData" => $"Exception {baseData.GetProperty("exceptions")[0].GetProperty("typeName")} ({baseData.GetProperty("severityLevel")})",
			"MetricData" => $"Metric {baseData.GetProperty("metrics")[0].GetProperty("name")} = {baseData.GetProperty("metrics")[0].GetProperty("value")}",
			"PageViewData" => $"PageView {baseData.GetProperty("name")} ({baseData.GetProperty("duration")})",
			_ => $"{baseType}",
		};
	}


	/// <inheritdoc/>
	public void Dispose() =>
		this.listener.Close();


	/// <summary>
	/// Get items received so far.
	/// </summary>
	public JsonElement[] Items
	{
		get
		{
			lock (this.syncLock)
				return this.items.ToArray();
		}
	}


	// Take one request.
	void Receive(HttpListenerContext context)
	{
		// check request
		var request = context.Request;
		var response = context.Response;
		if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/v2/track")
		{
			response.StatusCode = 404;
			response.Close();
			return;
		}

		// read one item a line
		JsonElement[] received;
		try
		{
			var body = request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
			var lines = new StreamReader(body).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			received = lines.Select(it => JsonDocument.Parse(it).RootElement.Clone()).ToArray();
		}
		catch (Exception ex) when (ex is InvalidDataException or JsonException)
		{
			Console.WriteLine($"Bad request: {ex.Message}");
			response.StatusCode = 400;
			response.Close();
			return;
		}
		foreach (var item in received)
			Console.WriteLine(Describe(item));
		lock (this.syncLock)
			this.items.AddRange(received);

		// answer
		var answer = Encoding.UTF8.GetBytes($"{{\"itemsReceived\":{received.Length},\"itemsAccepted\":{received.Length},\"errors\":[]}}");
		response.ContentType = "application/json";
		response.Close(answer, false);
	}


	// Serve until disposed, when waiting for the next request throws.
	async Task ServeAsync()
	{
		while (this.listener.IsListening)
			this.Receive(await this.listener.GetContextAsync());
	}
}
