/*
 * An exception that carries an HTTP status code and, optionally, a dictionary from string keys to
 * lists of messages, alongside the usual message and inner exception.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace FenraTor.API.Client;

public class IsuApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    /// <summary>
    /// Stays null when a constructor without a dictionary is used.
    /// </summary>
    public Dictionary<string, List<string>> ErrorDictionary { get; }

    public IsuApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Chains to the two-argument constructor for status and message, then stores the dictionary.
    /// </summary>
    public IsuApiException(HttpStatusCode statusCode, string message, Dictionary<string, List<string>> errorDictionary)
        : this(statusCode, message)
    {
        ErrorDictionary = errorDictionary;
    }

    public IsuApiException(HttpStatusCode statusCode, string message, Exception exception) : base(message, exception)
    {
        StatusCode = statusCode;
    }

    public IsuApiException(HttpStatusCode statusCode, string message, Dictionary<string, List<string>> errorDictionary,
        Exception exception) : this(statusCode, message, exception)
    {
        ErrorDictionary = errorDictionary;
    }
}
