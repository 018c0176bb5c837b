// Stand-in for the maker's servers (update feed, CUDA runtime pack, model files and licensing),
// which cannot be reached from here. It serves the files of one folder over HTTP on 127.0.0.1 and
// refuses every licence call, so no licence is ever granted through it.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace EventLiveCaptions.Stubs;

public sealed class VendorServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _rootFolder;

    /// <summary>
    /// Port 0 picks a free port; BaseUrl tells which one was taken.
    /// </summary>
    public VendorServerStub(string rootFolder, int port = 0)
    {
        _rootFolder = Path.GetFullPath(rootFolder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public static async Task Main(string[] args)
    {
        var folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
        using var stub = new VendorServerStub(folder, port);
        Console.WriteLine($"Serving {folder} at {stub.BaseUrl}; licence calls are refused. Ctrl+C stops.");
        await Task.Delay(Timeout.Infinite);
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            if (path.StartsWith("api/license", StringComparison.OrdinalIgnoreCase))
            {
                // Every licence request is refused, whatever key it carries.
                response.StatusCode = (int)HttpStatusCode.Forbidden;
                response.ContentType = "application/json";
                await JsonSerializer.SerializeAsync(response.OutputStream, new
                {
                    valid = false,
                    status = "refused",
                    message = "This licence server stand-in refuses every licence."
                });
                return;
            }

            var filePath = Path.GetFullPath(Path.Combine(_rootFolder, path));
            if (!filePath.StartsWith(_rootFolder, StringComparison.Ordinal) || !File.Exists(filePath))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            await using var file = File.OpenRead(filePath);
            response.ContentLength64 = file.Length;
            await file.CopyToAsync(response.OutputStream);
        }
        catch (Exception)
        {
            response.StatusCode = (int)HttpStatusCode.InternalServerError;
        }
        finally
        {
            response.Close();
        }
    }
}
