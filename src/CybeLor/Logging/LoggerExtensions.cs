using Microsoft.Extensions.Logging;
using System;

namespace CybeLor.Logging;

/// <summary>
/// Extensions for <see cref="ILogger"/>.
/// </summary>
public static class LoggerExtensions
{
	/// <summary>
	/// Log debug message.
	/// </summary>
	/// <param name="logger">Logger.</param>
	/// <param name="message">Message template.</param>
	/// <param name="args">Arguments.</param>
	public static void LogDebug(this ILogger logger, string message, params ReadOnlySpan<object?> args) =>
		logger.Log(LogLevel.Debug, message, args.ToArray());


	/// <summary>
	/// Log error message.
	/// </summary>
	/// <param name="logger">Logger.</param>
	/// <param name="message">Message template.</param>
	/// <param name="args">Arguments.</param>
	public static void LogError(this ILogger logger, string message, params ReadOnlySpan<object?> args) =>
		logger.Log(LogLevel.Error, message, args.ToArray());


	/// <summary>
	/// Log error message with exception.
	/// </summary>
	/// <param name="logger">Logger.</param>
	/// <param name="exception">Exception.</param>
	/// <param name="message">Message template.</param>
	/// <param name="args">Arguments.</param>
	public static void LogError(this ILogger logger, Exception? exception, string message, params ReadOnlySpan<object?> args) =>
		logger.Log(LogLevel.Error, exception, message, args.ToArray());


	/// <summary>
	/// Log trace message.
	/// </summary>
	/// <param name="logger">Logger.</param>
	/// <param name="message">Message template.</param>
	/// <param name="args">Arguments.</param>
	public static void LogTrace(this ILogger logger, string message, params ReadOnlySpan<object?> args) =>
		logger.Log(LogLevel.Trace, message, args.ToArray());


	/// <summary>
	/// Log warning message.
	/// </summary>
	/// <param name="logger">Logger.</param>
	/// <param name="message">Message template.</param>
	/// <param name="args">Arguments.</param>
	public static void LogWarning(this ILogger logger, string message, params ReadOnlySpan<object?> args) =>
		logger.Log(LogLevel.Warning, message, args.ToArray());


	/// <summary>
	/// Log warning message with exception.
	/// </summary>
	/// <param name="logger">Logger.</param>
	/// <param name="exception">Exception.</param>
	/// <param name="message">Message template.</param>
	/// <param name="args">Arguments.</param>
	public static void LogWarning(this ILogger logger, Exception? exception, string message, params ReadOnlySpan<object?> args) =>
		logger.Log(LogLevel.Warning, exception, message, args.ToArray());
}
