// Failure of a real-time call; carries the per-field errors when the service sent them.
using System;
using System.Collections.Generic;
using System.Net;

namespace FenraTor.API.Client;

public class RealTimeApiException : IsuApiException
{
	public RealTimeApiException(HttpStatusCode statusCode, string message, Exception exception)
		: base(statusCode, message, exception)
	{
	}

	public RealTimeApiException(HttpStatusCode statusCode, string message,
		Dictionary<string, List<string>> errorDictionary, Exception exception)
		: base(statusCode, message, errorDictionary, exception)
	{
	}
}
