using System.Net;
using System.Net.Sockets;

namespace ZalreBex.Desktop.Tests;

/// <summary>
/// An HTTP server on a free loopback port standing in for the program's download, feed and
/// announcement servers; each request's path is answered with Answer's bytes (null answers 404).
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();

    public string Prefix { get; }

    public Func<string, byte[]?> Answer { get; set; } = _ => null;

    public LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
                var body = Answer(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null)
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
