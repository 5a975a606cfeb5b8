/*
 * Serves files from the site folder beside the test binaries over HTTP on loopback. The port comes
 * from binding a TcpListener to port 0, reading the port it was assigned, and releasing it for the
 * HttpListener. A background loop answers requests until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace FlashDown.ShortVideo.Plugin.Tests;

/// <summary>
/// Serves stubs/site, the stand-in for the platforms' media servers, on 127.0.0.1 at a free port.
/// </summary>
public sealed class StandInSite : IDisposable
{
    private readonly HttpListener listener = new();

    public StandInSite()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        listener.Close();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            // The request path is taken as a path relative to the site folder.
            var path = Path.Combine(AppContext.BaseDirectory, "site", context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
            {
                // .mpd files are sent as DASH manifests; everything else is sent as HTML.
                context.Response.ContentType = path.EndsWith(".mpd") ? "application/dash+xml" : "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Closing sends the response, including 404s that have no body.
            context.Response.Close();
        }
    }
}
