using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace GarraRex.Orchestrator.Tests;

/// <summary>An HttpListener on 127.0.0.1 that records each request and answers 200 "{}".</summary>
internal sealed class LocalPortal : IDisposable
{
    public record Request(string Method, string Path, byte[] Body);

    private readonly HttpListener _listener = new();
    private readonly Channel<Request> _requests = Channel.CreateUnbounded<Request>();

    public string BaseUrl { get; }

    public LocalPortal()
    {
        // Port 0 lets the system choose a free port, and the probe is stopped so HttpListener can
        // bind to that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Dispose closes the listener, which makes GetContextAsync throw, and that ends this
            // loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var body = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(body);
            // The channel is unbounded, so a request is kept even when no test is reading yet.
            _requests.Writer.TryWrite(new Request(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, body.ToArray()));
            await ctx.Response.OutputStream.WriteAsync("{}"u8.ToArray());
            ctx.Response.Close();
        }
    }

    public async Task<Request> NextAsync()
    {
        // A request that never comes fails the test after 30 seconds instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await _requests.Reader.ReadAsync(timeout.Token);
    }

    public bool TryNext(out Request? request) => _requests.Reader.TryRead(out request);

    public void Dispose() => _listener.Close();
}
