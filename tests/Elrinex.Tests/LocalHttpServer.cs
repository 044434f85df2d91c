/*
 * Starts a loopback HTTP server on a free port. A background loop takes one request at a time,
 * reads its body (gunzipping when marked gzip), and records it in Requests. It then replies with
 * the status and JSON body that the handler returns. The loop adds to Requests from a pool thread,
 * so callers lock Requests while reading it. Dispose closes the listener, which ends the loop.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elrinex.Tests;

/// <summary>A loopback HTTP listener on 127.0.0.1 that answers each request with the handler's reply and records what it was sent.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, string, (int Status, string Body)> _handler;

    public LocalHttpServer(Func<HttpListenerRequest, string, (int Status, string Body)> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the OS pick a free loopback port. The probe is stopped again so
        // that HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    public List<(string Method, string Path, string Body, WebHeaderCollection Headers)> Requests { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // After Dispose closes the listener, GetContextAsync throws, and returning here ends
            // the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            // a gzip body (Content-Encoding: gzip) is recorded decompressed
            using var reader = new StreamReader(context.Request.Headers["Content-Encoding"] == "gzip"
                ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress) : context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            lock (Requests)
                Requests.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, body, (WebHeaderCollection)context.Request.Headers));
            // The request is recorded before the handler runs, so it appears in Requests even if
            // the handler's reply is never written.
            var (status, reply) = _handler(context.Request, body);
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response sends it to the client.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
