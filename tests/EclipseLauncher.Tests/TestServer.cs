using System.Net;
using System.Net.Sockets;
using System.Text;

// Every test that sets LAUNCHER_SERVER_URL or the working directory shares the process with the others.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EclipseLauncher.Tests;

/// <summary>
/// A server on 127.0.0.1 that answers the paths it is given and 404 for the rest, and points the
/// launcher at itself through LAUNCHER_SERVER_URL while it lives.
/// </summary>
sealed class TestServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, Action<HttpListenerContext>> _routes = new();

    public string BaseUrl { get; }

    /// <summary>The paths asked for, in order.</summary>
    public List<string> Requests { get; } = new();

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER_URL", BaseUrl);
        _ = Task.Run(ServeAsync);
    }

    public void Serve(string path, string body) => Serve(path, Encoding.UTF8.GetBytes(body));

    public void Serve(string path, byte[] body) => Handle(path, ctx => Write(ctx.Response, body));

    public void Handle(string path, Action<HttpListenerContext> handler)
    {
        lock (_routes) _routes[path] = handler;
    }

    public static void Write(HttpListenerResponse response, byte[] body)
    {
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            var path = ctx.Request.Url!.AbsolutePath;
            Action<HttpListenerContext>? handler;
            lock (_routes)
            {
                Requests.Add(path);
                _routes.TryGetValue(path, out handler);
            }
            try
            {
                if (handler == null) ctx.Response.StatusCode = 404;
                else handler(ctx);
                ctx.Response.Close();
            }
            catch
            {
                // A handler that aborted the response has nothing left to close.
            }
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER_URL", null);
        _listener.Close();
    }
}
