/*
 * Runs a small Kestrel app for the room agent's routes and a UDP listener that answers discovery
 * queries, both calling into the IRoomAgentController passed to StartAsync. StartAsync builds and
 * starts the app and binds the discovery socket. Only then does it record the app, the listener
 * and the cancellation source. Stop cancels and disposes the discovery side first, then the app.
 * The access token is fixed into the routes when they are mapped, so changing it takes a new
 * start.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// Serves the room agent over HTTP on BindAddress:Port and answers discovery queries over UDP.
/// Health and pairing are open; status and commands need the access token as a bearer token.
/// </summary>
public sealed class RoomAgentHost : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, matching the options the discovery client reads
    /// with.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly int _discoveryPort;
    private WebApplication? _app;
    private UdpClient? _discoveryListener;
    private CancellationTokenSource? _discoveryCancellation;

    public RoomAgentHost(int discoveryPort = RoomAgentDiscoveryClient.DefaultPort)
    {
        _discoveryPort = discoveryPort;
    }

    /// <summary>
    /// True from a successful start until Stop.
    /// </summary>
    public bool IsRunning => _app is not null;

    public string Endpoint { get; private set; } = string.Empty;

    /// <summary>
    /// The token that status and commands are checked against, as given to the last start.
    /// </summary>
    public string AccessToken { get; private set; } = string.Empty;

    /// <summary>
    /// A running host is stopped first, so new options always take effect.
    /// </summary>
    public async Task StartAsync(RoomAgentOptions options, IRoomAgentController controller)
    {
        Stop();
        var address = string.IsNullOrWhiteSpace(options.BindAddress) || options.BindAddress.Trim() is "*" or "0.0.0.0"
            ? IPAddress.Any
            : IPAddress.Parse(options.BindAddress.Trim());
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, options.Port));
        var app = builder.Build();
        // The token is captured here, so the routes check the value passed to this start.
        MapRoutes(app, options.AccessToken, controller);

        UdpClient? discoveryListener = null;
        try
        {
            // If the HTTP start or the UDP bind fails, both are disposed and the error is
            // rethrown, and no field is set, so the host stays stopped.
            await app.StartAsync();
            // Broadcasts reach only a socket bound to every address, whatever the HTTP bind is.
            discoveryListener = new UdpClient(AddressFamily.InterNetwork);
            // Address reuse lets the discovery port be bound even while another socket uses it.
            discoveryListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            discoveryListener.Client.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));
        }
        catch
        {
            discoveryListener?.Dispose();
            await app.DisposeAsync();
            throw;
        }

        _app = app;
        _discoveryListener = discoveryListener;
        _discoveryCancellation = new CancellationTokenSource();
        // Not awaited: the loop runs until Stop cancels the token or disposes the listener.
        _ = AnswerDiscoveryAsync(discoveryListener, controller, _discoveryCancellation.Token);
        Endpoint = $"http://{(address.Equals(IPAddress.Any) ? Environment.MachineName : address.ToString())}:{options.Port}";
        AccessToken = options.AccessToken;
    }

    public void Stop()
    {
        // Cancelling the token and disposing the listener end the receive that the discovery loop
        // is waiting on.
        _discoveryCancellation?.Cancel();
        _discoveryCancellation?.Dispose();
        _discoveryCancellation = null;
        _discoveryListener?.Dispose();
        _discoveryListener = null;
        var app = _app;
        _app = null;
        Endpoint = string.Empty;
        if (app is not null)
        {
            // Off the caller's thread, so a UI caller cannot deadlock the shutdown.
            Task.Run(() => app.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }
    }

    public void Dispose() => Stop();

    private static void MapRoutes(WebApplication app, string accessToken, IRoomAgentController controller)
    {
        // Health and pairing are open routes, while status and commands check the bearer token
        // first.
        app.MapGet("/api/health", async () => Results.Json(await controller.GetRoomAgentHealthAsync(), JsonOptions));
        app.MapGet("/api/pairing", async () => Results.Json(await controller.GetRoomAgentPairingInfoAsync(), JsonOptions));
        app.MapPost("/api/pairing", async (RoomAgentPairingRequest request) =>
        {
            var result = await controller.PairRoomAgentAsync(request);
            // A refusal is sent as 403 with the full result body, which the control client reads
            // instead of throwing.
            return Results.Json(result, JsonOptions, statusCode: result.Success ? StatusCodes.Status200OK : StatusCodes.Status403Forbidden);
        });
        app.MapGet("/api/status", async (HttpRequest request) => IsAuthorized(request, accessToken)
            ? Results.Json(await controller.GetRoomAgentHealthAsync(), JsonOptions)
            : Unauthorized());
        app.MapPost("/api/commands/{command}", async (string command, HttpRequest request) =>
        {
            if (!IsAuthorized(request, accessToken))
            {
                return Unauthorized();
            }

            // A command the controller refuses gets a 400 with a message, and an accepted one
            // returns fresh health.
            return await controller.RunRoomAgentCommandAsync(command)
                ? Results.Json(await controller.GetRoomAgentHealthAsync(), JsonOptions)
                : Results.Json(new RoomAgentMessage($"Unknown room command: {command}."), JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        });
    }

    /// <summary>
    /// An empty configured token refuses every request. Otherwise the text after "Bearer ",
    /// trimmed, must match the token byte for byte.
    /// </summary>
    private static bool IsAuthorized(HttpRequest request, string accessToken)
    {
        var header = request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(accessToken) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Fixed-time comparison, so response timing does not reveal how much of a guess matched.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(header["Bearer ".Length..].Trim()),
            Encoding.UTF8.GetBytes(accessToken));
    }

    private static IResult Unauthorized()
        => Results.Json(new RoomAgentMessage("A valid room access token is required; pair with this room first."), JsonOptions, statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>
    /// Replies only to datagrams whose UTF-8 text is exactly the query string, sending the
    /// announcement back to the sender's address and port.
    /// </summary>
    private static async Task AnswerDiscoveryAsync(UdpClient listener, IRoomAgentController controller, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var received = await listener.ReceiveAsync(cancellationToken);
                if (Encoding.UTF8.GetString(received.Buffer) != RoomAgentDiscoveryClient.QueryMessage)
                {
                    continue;
                }

                // The announcement is fetched from the controller for each query rather than
                // cached.
                var announcement = await controller.GetRoomAgentDiscoveryAnnouncementAsync();
                await listener.SendAsync(JsonSerializer.SerializeToUtf8Bytes(announcement, JsonOptions), received.RemoteEndPoint, cancellationToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // A peer that went away makes the next receive fail on some systems; keep answering.
            }
        }
    }
}

/// <summary>
/// The body of a refused room request.
/// </summary>
public sealed record RoomAgentMessage(string Message);
