/*
 * Forwards events from the EventSource named "FenraTor" into Microsoft.Extensions.Logging, mapping
 * event levels to log levels and building each event's message from its payload.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics.Tracing;
using System.Globalization;

namespace FenraTor.Infrastructure.Logging;

public class FenraTorEventSourceListener : EventListener
{
	private const string EventSourceName = "FenraTor";
	private readonly ILogger _logger;

	public FenraTorEventSourceListener(ILoggerFactory loggerFactory)
	{
		_logger = loggerFactory.CreateLogger("FenraTor.LegacyEventSource");
		foreach (var eventSource in EventSource.GetSources())
		{
			EnableFenraTorEventSource(eventSource);
		}
	}

	protected override void OnEventSourceCreated(EventSource eventSource)
	{
		base.OnEventSourceCreated(eventSource);
		// The base EventListener constructor reports existing sources before _logger is set; the
		// constructor's loop enables those instead.
		if (_logger is null)
		{
			return;
		}

		EnableFenraTorEventSource(eventSource);
	}

	protected override void OnEventWritten(EventWrittenEventArgs eventData)
	{
		// Verbose maps to Debug; LogAlways and any other level fall back to Information.
		var logLevel = eventData.Level switch
		{
			EventLevel.Critical => LogLevel.Critical,
			EventLevel.Error => LogLevel.Error,
			EventLevel.Warning => LogLevel.Warning,
			EventLevel.Informational => LogLevel.Information,
			EventLevel.Verbose => LogLevel.Debug,
			_ => LogLevel.Information
		};

		object?[] payload = eventData.Payload?.ToArray() ?? [];
		string message;
		try
		{
			// Example: message "Lap {0} at {1}" with payload [3, 12.5] gives "Lap 3 at 12.5"; a
			// placeholder beyond the payload, such as {2}, throws and falls back to "3, 12.5".
			message = string.IsNullOrEmpty(eventData.Message)
				? string.Join(", ", payload.Select(value => value?.ToString() ?? string.Empty))
				: string.Format(CultureInfo.InvariantCulture, eventData.Message, payload);
		}
		catch (FormatException)
		{
			message = string.Join(", ", payload.Select(value => value?.ToString() ?? string.Empty));
		}

		// A fixed template keeps braces in the text from being read as placeholders.
		_logger.Log(logLevel, new EventId(eventData.EventId, eventData.EventName), "{Message}", message);
	}

	private void EnableFenraTorEventSource(EventSource eventSource)
	{
		if (eventSource.Name == EventSourceName)
		{
			EnableEvents(eventSource, EventLevel.LogAlways);
		}
	}
}
