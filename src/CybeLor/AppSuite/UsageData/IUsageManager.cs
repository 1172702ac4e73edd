using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.UsageData;

/// <summary>
/// Manager of usage data.
/// </summary>
public interface IUsageManager : INotifyPropertyChanged
{
	/// <summary>
	/// Send all buffered usage data.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of flushing.</returns>
	Task FlushAsync(CancellationToken cancellationToken = default);


	/// <summary>
	/// Initialize the manager.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of initialization.</returns>
	Task InitializeAsync(CancellationToken cancellationToken = default);


	/// <summary>
	/// Check whether collecting usage data is enabled or not.
	/// </summary>
	bool IsEnabled { get; }


	/// <summary>
	/// Track event.
	/// </summary>
	/// <param name="eventName">Name of event.</param>
	/// <param name="properties">Properties.</param>
	/// <param name="metrics">Metrics.</param>
	void TrackEvent(string eventName, IDictionary<string, string>? properties, IDictionary<string, double>? metrics);


	/// <summary>
	/// Track exception.
	/// </summary>
	/// <param name="exception">Exception.</param>
	/// <param name="severityLevel">Severity level.</param>
	/// <param name="properties">Properties.</param>
	void TrackException(Exception exception, UsageSeverityLevel severityLevel, IDictionary<string, string>? properties);


	/// <summary>
	/// Track metric.
	/// </summary>
	/// <param name="metricName">Name of metric.</param>
	/// <param name="value">Value.</param>
	/// <param name="properties">Properties.</param>
	void TrackMetric(string metricName, double value, IDictionary<string, string>? properties);


	/// <summary>
	/// Track view of screen.
	/// </summary>
	/// <param name="screenName">Name of screen.</param>
	/// <param name="duration">Duration of viewing.</param>
	/// <param name="properties">Properties.</param>
	void TrackScreenView(string screenName, TimeSpan? duration, IDictionary<string, string>? properties);
}
