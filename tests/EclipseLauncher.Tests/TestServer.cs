using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

// Every test that sets LAUNCHER_SERVER_URL or the working directory shares the process with the others.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EclipseLauncher.Tests;

/// <summary>
/// A server on 127.0.0.1 that answers the paths it is given and 404 for the rest, and points the
/// launcher at itself through LAUNCHER_SERVER_URL while it lives.
/// </summary>
public sealed class TestServer : IDisposable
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
                // A handler that failed, or aborted the response itself, cuts the connection.
                ctx.Response.Abort();
            }
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER_URL", null);
        _listener.Close();
    }
}

static class Bytes
{
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    public static string Sha(string text) => Sha(Encoding.UTF8.GetBytes(text));

    /// <summary>A zip whose entries hold the given texts.</summary>
    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        return buffer.ToArray();
    }
}

/// <summary>
/// A test's own server, and a temporary folder that is the working directory while the test runs,
/// so that settings.json and launcher.log land there.
/// </summary>
public abstract class InTempFolder : IDisposable
{
    readonly string _previous = Environment.CurrentDirectory;
    protected readonly TestServer Server = new();
    protected readonly string Root = Directory.CreateTempSubdirectory().FullName;

    protected InTempFolder() => Environment.CurrentDirectory = Root;

    protected string At(string path) => Path.Combine(Root, path);

    public void Dispose()
    {
        Server.Dispose();
        Environment.CurrentDirectory = _previous;
        Directory.Delete(Root, true);
    }
}
