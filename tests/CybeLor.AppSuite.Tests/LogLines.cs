using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace CybeLor.AppSuite.Tests;

/// <summary>
/// Logger factory whose loggers collect the formatted log lines.
/// </summary>
sealed class LogLines : List<string>, ILoggerFactory, ILogger
{
	/// <inheritdoc/>
	public void AddProvider(ILoggerProvider provider)
	{ }


	/// <inheritdoc/>
	public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;


	/// <inheritdoc/>
	public ILogger CreateLogger(string categoryName) => this;


	/// <inheritdoc/>
	public void Dispose()
	{ }


	/// <inheritdoc/>
	public bool IsEnabled(LogLevel logLevel) => true;


	/// <inheritdoc/>
	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
	{
		lock (this)
			this.Add(formatter(state, exception));
	}
}
