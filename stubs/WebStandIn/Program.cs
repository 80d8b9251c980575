// Stand-in for the public web hosts the program calls (Hugging Face's file host, and the search
// APIs of Wikimedia Commons, Openverse and NASA). It serves one local folder on loopback only, so
// that runs and tests never reach the internet; point DESKICONS_WEB_ROOT at the root it prints.
using System.Net;

namespace DesktopIcons.Stubs;

/// <summary>Serves a folder on 127.0.0.1 through the handlers beside this file.</summary>
public sealed class WebStandIn : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Func<HttpListenerContext, bool>[] _handlers;

    public string Folder { get; }
    public string Root { get; }

    WebStandIn(string folder, int port)
    {
        Folder = Path.GetFullPath(folder);
        Root = $"http://127.0.0.1:{port}";
        _handlers = [ctx => ModelHost.TryServe(this, ctx), ctx => GalleryApis.TryServe(this, ctx)];
        _listener.Prefixes.Add(Root + "/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    /// <summary>Starts serving <paramref name="folder"/>; port 0 picks a free one.</summary>
    public static WebStandIn Start(string folder, int port = 0)
    {
        if (port != 0) return new WebStandIn(folder, port);
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new WebStandIn(folder, free);
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() =>
            {
                try
                {
                    if (!_handlers.Any(h => h(ctx))) ctx.Response.StatusCode = 404;
                }
                catch (Exception) { ctx.Response.StatusCode = 500; }
                finally { try { ctx.Response.Close(); } catch (Exception) { } }
            });
        }
    }

    public void Dispose() => _listener.Close();

    static void Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("usage: WebStandIn <folder> <port>");
            Environment.Exit(2);
            return;
        }
        using var server = Start(args[0], port);
        Console.WriteLine(server.Root);
        Thread.Sleep(Timeout.Infinite);
    }
}
