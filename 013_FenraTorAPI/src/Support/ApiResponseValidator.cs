/*
 * Turns a RestSharp response into either a plain return or an exception carrying a user-facing
 * message. Success needs a 2xx status, a completed transfer and no recorded exception. Otherwise a
 * base message is chosen from the status and transfer state, and the string values of any JSON
 * object body are appended. The result is thrown as RealTimeApiException when realTime is set and
 * as IsuApiException otherwise. In real-time mode, a body shaped as field names mapped to string
 * arrays is also passed on as per-field errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using FenraTor.API.Client;

namespace FenraTor.API.Support;

public static class ApiResponseValidator
{
    public static void EnsureSuccess(IRestResponse response, bool realTime = false)
    {
        var statusCode = (int)response.StatusCode;
        if (statusCode is >= 200 and < 300 && response.ResponseStatus == ResponseStatus.Completed && response.ErrorException == null)
            return;

        // Status 0 means no HTTP answer arrived, and any other non-2xx status gets a reason from
        // GetReason. A 2xx status that reaches this point means the transfer or body failed, for
        // example a 200 with an ErrorException.
        var message = statusCode is < 200 or >= 300
            ? statusCode == 0
                ? "Could not connect to the API. Check the server address and network connection."
                : $"API error (HTTP {statusCode}): {GetReason(statusCode)}"
            : "The API response could not be read. Try again or contact the API administrator.";

        // A timeout overrides whichever message was chosen above.
        if (response.ResponseStatus == ResponseStatus.TimedOut)
            message = "The API request timed out. Check the network connection and try again.";

        Dictionary<string, List<string>>? fieldErrors = null;
        var serverMessage = response.Content?.TrimStart();
        if (!string.IsNullOrEmpty(serverMessage) && serverMessage[0] == '{')
        {
            try
            {
                if (JToken.Parse(serverMessage) is JObject payload)
                {
                    // Each string found under a top-level property, at any depth, becomes "name:
                    // value". For example, {"title":["Required"],"code":"X"} appends "title:
                    // Required; code: X".
                    var details = payload.Properties()
                        .SelectMany(property => StringValues(property.Value).Select(value => property.Name + ": " + value));
                    var detailText = string.Join("; ", details);
                    if (!string.IsNullOrWhiteSpace(detailText))
                        message += " " + detailText;

                    // Applies only when every property is an array of strings or nulls; an empty
                    // object passes this test and gives an empty dictionary.
                    if (realTime && payload.Properties().All(property =>
                            property.Value is JArray values && values.All(value => value.Type is JTokenType.String or JTokenType.Null)))
                    {
                        fieldErrors = payload.Properties()
                            .ToDictionary(
                                property => property.Name,
                                property => ((JArray)property.Value).Select(value => ((string?)value)!).ToList());
                    }
                }
            }
            catch (JsonException)
            {
                // Keep the generic message when the API does not return JSON.
            }
        }

        if (realTime)
        {
            if (fieldErrors != null)
                throw new RealTimeApiException(response.StatusCode, message, fieldErrors, response.ErrorException);

            throw new RealTimeApiException(response.StatusCode, message, response.ErrorException);
        }

        throw new IsuApiException(response.StatusCode, message, response.ErrorException);
    }

    private static string GetReason(int statusCode)
    {
        // All 5xx codes share one message before the switch is consulted.
        if (statusCode >= 500)
            return "The API server could not complete the request. Try again later.";

        return statusCode switch
        {
            400 => "The API rejected the submitted data. Check the values and try again.",
            401 => "Authentication failed. Check the API token in API connection settings.",
            403 => "Access forbidden. The API token does not have permission for this operation. Contact the API administrator.",
            404 => "The requested API resource was not found. Check the API server address and selected event.",
            429 => "The API request limit was reached. Try again later.",
            _ => "The API request was unsuccessful."
        };
    }

    /// <summary>
    /// Walks the token depth-first: strings are yielded, containers recurse, and numbers, booleans
    /// and nulls add nothing. Property names inside nested objects are not included.
    /// </summary>
    private static IEnumerable<string> StringValues(JToken token)
    {
        if (token.Type == JTokenType.String)
        {
            yield return (string)token!;
            yield break;
        }

        if (token is JContainer container)
        {
            foreach (var child in container.Children())
                foreach (var value in StringValues(child))
                    yield return value;
        }
    }
}
