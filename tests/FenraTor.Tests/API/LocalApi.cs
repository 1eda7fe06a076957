/*
 * Runs a throwaway HTTP server for the client tests. The constructor finds a free loopback port,
 * starts an HttpListener on it and serves requests one at a time on a background task. Each
 * request is recorded as a Call before the handler picks the status and JSON body. Tests read
 * Calls after the client call returns and dispose the instance to end the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FenraTor.Tests.API;

/// <summary>HTTP listener on 127.0.0.1 that records each request and answers it from a handler.</summary>
internal sealed class LocalApi : IDisposable
{
	public record Call(string Method, string PathAndQuery, string Authorization, string Body);

	private readonly HttpListener _listener = new();
	public List<Call> Calls { get; } = new();
	public string BaseUrl { get; }

	public LocalApi(Func<Call, (int Status, string Json)> handler)
	{
		// Binding to port 0 makes the system choose a free port, which is read and then released
		// so HttpListener can use it.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		BaseUrl = $"http://127.0.0.1:{port}/";
		_listener.Prefixes.Add(BaseUrl);
		_listener.Start();
		Task.Run(async () =>
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				// Closing the listener in Dispose makes this wait fail, which ends the task.
				try { context = await _listener.GetContextAsync(); }
				catch (Exception) { return; }
				var request = context.Request;
				using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
				var call = new Call(request.HttpMethod, request.RawUrl, request.Headers["Authorization"], reader.ReadToEnd());
				// Calls is written on the background task while the test thread reads it, hence
				// the lock.
				lock (Calls) Calls.Add(call);
				var (status, json) = handler(call);
				// A null body from the handler is sent as an empty one.
				var bytes = Encoding.UTF8.GetBytes(json ?? "");
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(bytes);
				context.Response.Close();
			}
		});
	}

	public void Dispose() => _listener.Close();
}
