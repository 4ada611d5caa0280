/*
 * A minimal HTTP server over System.Net.HttpListener. StartListening opens the listener on
 * http://{HttpListenAddress}:{HttpListenPort}/ and blocks, handing each request's context to the
 * HttpRequestHandler event, one request after another, until StopListening closes the listener.
 * A listener that cannot be opened, or a handler that throws, is logged: the thread that runs
 * StartListening is not taken down by it, nor the process with it.
 */
using System;
using System.Net;

using log4net;


namespace WebLib
{
public class HttpServerSimple : IDisposable
{
	public delegate bool HttpRequestHandlerDelegate(HttpListenerContext httpListenerContext);

	public event HttpRequestHandlerDelegate HttpRequestHandler;

	private static readonly ILog Log = LogManager.GetLogger(typeof(HttpServerSimple));
	private readonly HttpListener _listener = new HttpListener();

	public string HttpListenAddress { get; set; }
	public int HttpListenPort { get; set; }

	public void StartListening()
	{
		try {
			_listener.Prefixes.Add($"http://{HttpListenAddress}:{HttpListenPort}/");
			_listener.Start();
		}
		catch (Exception ex) {
			Log.Error(ex);
			return;
		}
		while (_listener.IsListening) {
			HttpListenerContext context;
			try {
				context = _listener.GetContext();
			}
			catch (Exception) {
				// StopListening closed the listener while GetContext waited.
				return;
			}
			try {
				HttpRequestHandler?.Invoke(context);
			}
			catch (Exception ex) {
				Log.Error(ex);
			}
		}
	}

	public void StopListening()
	{
		if (_listener.IsListening) {
			_listener.Stop();
		}
	}

	public void Dispose()
	{
		_listener.Close();
	}

}

}
