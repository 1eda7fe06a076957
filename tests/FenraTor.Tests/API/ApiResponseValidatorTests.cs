/*
 * Checks that ApiResponseValidator.EnsureSuccess returns quietly for a good response and otherwise
 * throws IsuApiException, or RealTimeApiException when realTime is set. The expected message
 * starts with a fixed text chosen from the HTTP status or the transport state and ends with any
 * field messages the server sent. Each case builds its RestResponse by hand through Response, so
 * no network is involved.
 */
using System.Net;
using FenraTor.API.Client;
using FenraTor.API.Support;
using RestSharp;

namespace FenraTor.Tests.API;

public class ApiResponseValidatorTests
{
	/// <summary>
	/// The defaults give a completed response with no body and no error, so each case sets only
	/// what it tests.
	/// </summary>
	private static RestResponse Response(int status, ResponseStatus responseStatus = ResponseStatus.Completed,
		string content = null, Exception error = null) =>
		new() { StatusCode = (HttpStatusCode)status, ResponseStatus = responseStatus, Content = content, ErrorException = error };

	[Fact]
	public void Success_DoesNotThrow()
	{
		ApiResponseValidator.EnsureSuccess(Response(201, content: "{}"));
	}

	/// <summary>
	/// Status 0 stands for a request that got no HTTP answer, where the transport state alone picks
	/// the text. The last row has status 200 with an Error state and a broken body, so a success
	/// code by itself is not enough to pass.
	/// </summary>
	[Theory]
	[InlineData(401, ResponseStatus.Completed, null, "API error (HTTP 401): Authentication failed.")]
	[InlineData(503, ResponseStatus.Completed, "<html>busy</html>", "API error (HTTP 503): The API server could not complete")]
	[InlineData(0, ResponseStatus.Error, null, "Could not connect to the API.")]
	[InlineData(0, ResponseStatus.TimedOut, null, "The API request timed out.")]
	[InlineData(200, ResponseStatus.Error, "{", "The API response could not be read.")]
	public void Failure_GivesReadableMessage(int status, ResponseStatus responseStatus, string content, string start)
	{
		var error = Assert.Throws<IsuApiException>(() => ApiResponseValidator.EnsureSuccess(Response(status, responseStatus, content)));
		Assert.StartsWith(start, error.Message);
		// The exception keeps the status code even when it is 0.
		Assert.Equal((HttpStatusCode)status, error.StatusCode);
	}

	[Fact]
	public void DeserializeError_OnSuccessStatus_Throws()
	{
		// A deserialization error on a 200 response must still fail, and the original exception
		// must be kept as the inner one.
		var inner = new FormatException("bad json");
		var error = Assert.Throws<IsuApiException>(() => ApiResponseValidator.EnsureSuccess(Response(200, error: inner)));
		Assert.Same(inner, error.InnerException);
	}

	[Fact]
	public void ServerDetails_AreAppended()
	{
		// In the expected text each top-level key is followed by its string messages. The nested
		// object contributes only its string "Too short.", while its key "lap" and the number 3 do
		// not appear. The leading space in the body must not stop parsing.
		var error = Assert.Throws<IsuApiException>(() => ApiResponseValidator.EnsureSuccess(
			Response(400, content: " {\"time\":[\"Invalid format.\"],\"detail\":{\"lap\":\"Too short.\",\"n\":3}}")));
		Assert.EndsWith("Check the values and try again. time: Invalid format.; detail: Too short.", error.Message);
		// Without realTime there is no ErrorDictionary, even though the body has per-field
		// messages.
		Assert.Null(error.ErrorDictionary);
	}

	[Fact]
	public void RealTime_CarriesFieldErrors_OnlyForStringArrays()
	{
		// ErrorDictionary is filled only when every value is an array. Nulls inside an array are
		// kept, and an empty array maps to an empty one.
		var fields = Assert.Throws<RealTimeApiException>(() => ApiResponseValidator.EnsureSuccess(
			Response(400, content: "{\"rank\":[\"Must be positive.\",null],\"time\":[]}"), realTime: true));
		Assert.Equal(new[] { "Must be positive.", null }, fields.ErrorDictionary["rank"]);
		Assert.Empty(fields.ErrorDictionary["time"]);

		// A single plain string value, "detail", leaves ErrorDictionary null, while the message
		// still lists it.
		var mixed = Assert.Throws<RealTimeApiException>(() => ApiResponseValidator.EnsureSuccess(
			Response(400, content: "{\"rank\":[\"Must be positive.\"],\"detail\":\"Bad.\"}"), realTime: true));
		Assert.Null(mixed.ErrorDictionary);
		Assert.Contains("detail: Bad.", mixed.Message);
	}
}
