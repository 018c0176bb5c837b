/*
 * Runs a room agent host on free loopback ports and talks to it through the HTTP control client, a
 * plain HttpClient and the UDP discovery client. Each test starts the host with fixed room options
 * and a controller that records commands and accepts one PIN. The tests then check health,
 * pairing, token-guarded commands, discovery, and a restart on a new port. The host is disposed
 * after every test.
 */
using System.Net;
using System.Net.Sockets;
using EventLiveCaptions.App.Services;

namespace EventLiveCaptions.Tests;

public sealed class RoomAgentTests : IDisposable
{
    private const string Token = "room-token";
    private readonly RoomAgentControlClient _client = new();
    /// <summary>
    /// These ports were free when probed; nothing holds them until the host binds.
    /// </summary>
    private readonly int _discoveryPort = TestPorts.FreeUdpPort();
    private readonly int _port = TestPorts.FreeTcpPort();
    private readonly TestRoomController _controller;
    private readonly RoomAgentHost _host;

    public RoomAgentTests()
    {
        _controller = new TestRoomController(_port);
        _host = new RoomAgentHost(_discoveryPort);
    }

    private string Endpoint => $"http://127.0.0.1:{_port}";

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Only the port and access token vary between tests; agent, machine, room, venue and area are
    /// fixed.
    /// </summary>
    private static RoomAgentOptions Options(int port, string accessToken = Token)
        => new("127.0.0.1", port, "agent-1", "machine-1", accessToken, "Ballroom A", "Harbour Hall", "North wing");

    [Fact]
    public async Task HealthIsServedWithoutATokenAndCarriesTheRoomFields()
    {
        await _host.StartAsync(Options(_port), _controller);

        // Health is requested with no token at all.
        var health = await _client.GetHealthAsync(Endpoint);

        Assert.True(_host.IsRunning);
        Assert.Equal(Endpoint, _host.Endpoint);
        Assert.Equal(("agent-1", "Ballroom A", "Harbour Hall"), (health.AgentId, health.RoomName, health.VenueName));
    }

    [Fact]
    public async Task PairingNeedsTheActivePinAndReturnsTheToken()
    {
        await _host.StartAsync(Options(_port), _controller);

        var wrongPin = await _client.PairAsync(Endpoint, new RoomAgentPairingRequest("000000", "Control desk"));
        // The token and snapshot in the successful result come from the controller's
        // PairRoomAgentAsync.
        var paired = await _client.PairAsync(Endpoint, new RoomAgentPairingRequest("482913", "Control desk"));
        _controller.PairingActive = false;
        // With pairing switched off, even the accepted PIN fails with the inactive message.
        var inactive = await _client.PairAsync(Endpoint, new RoomAgentPairingRequest("482913", "Control desk"));

        // A failed pairing returns an empty token.
        Assert.Equal((false, string.Empty), (wrongPin.Success, wrongPin.AccessToken));
        Assert.Equal((true, Token, "Ballroom A"), (paired.Success, paired.AccessToken, paired.Snapshot!.RoomName));
        Assert.Equal((false, "Pairing is not active on this room."), (inactive.Success, inactive.Message));
    }

    [Fact]
    public async Task CommandsNeedTheTokenAndUnknownCommandsAreRefused()
    {
        await _host.StartAsync(Options(_port), _controller);
        using var http = new HttpClient();

        // A bare POST gets 401 and never reaches the controller, as the recorded command list
        // shows.
        var withoutToken = await http.PostAsync(Endpoint + "/api/commands/start-captions", null);
        // A wrong token comes out of the client as UnauthorizedAccessException and is also not
        // recorded.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _client.SendCommandAsync(Endpoint, "guess", "start-captions"));
        var afterStart = await _client.SendCommandAsync(Endpoint, Token, "start-captions");
        // An unknown command does reach the controller, which returns false. The client then
        // raises HttpRequestException carrying the refusal message.
        var unknown = await Assert.ThrowsAsync<HttpRequestException>(() => _client.SendCommandAsync(Endpoint, Token, "format-disk"));

        Assert.Equal(HttpStatusCode.Unauthorized, withoutToken.StatusCode);
        Assert.True(afterStart.IsCaptioning);
        Assert.Equal(["start-captions", "format-disk"], _controller.Commands);
        Assert.Equal("Unknown room command: format-disk.", unknown.Message);
        // Status follows the last start or stop command the controller recorded.
        Assert.True((await _client.GetStatusAsync(Endpoint, Token)).IsCaptioning);
    }

    [Fact]
    public async Task DiscoveryAimedAtLoopbackReturnsTheAnnouncementOnce()
    {
        await _host.StartAsync(Options(_port), _controller);

        // The discovery request goes to loopback on this test's UDP port and collects replies for
        // one second.
        var rooms = await new RoomAgentDiscoveryClient(IPAddress.Loopback, _discoveryPort).DiscoverAsync(TimeSpan.FromSeconds(1));

        var room = Assert.Single(rooms);
        Assert.Equal(("agent-1", "Ballroom A"), (room.AgentId, room.RoomName));
        Assert.Equal(("127.0.0.1", Endpoint), (room.IpAddress, room.HttpEndpoint));
    }

    [Fact]
    public async Task StartRestartsWithNewOptionsAndStopFreesThePort()
    {
        var newPort = TestPorts.FreeTcpPort();
        await _host.StartAsync(Options(_port), _controller);

        // A second StartAsync on a running host takes the new port and token.
        await _host.StartAsync(Options(newPort, "new-token"), _controller);
        var newEndpoint = $"http://127.0.0.1:{newPort}";
        var health = await _client.GetStatusAsync(newEndpoint, "new-token");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _client.GetStatusAsync(newEndpoint, Token));
        // The old port no longer answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetHealthAsync(Endpoint));
        _host.Stop();

        Assert.Equal("Ballroom A", health.RoomName);
        Assert.False(_host.IsRunning);
        // Binding the new port succeeds here only because Stop released it.
        var listener = new TcpListener(IPAddress.Loopback, newPort);
        listener.Start();
        listener.Stop();
    }

    /// <summary>
    /// Stands in for MainViewModel, which needs WPF: a fixed PIN, and commands recorded.
    /// </summary>
    private sealed class TestRoomController(int port) : IRoomAgentController
    {
        public bool PairingActive { get; set; } = true;

        public List<string> Commands { get; } = [];

        /// <summary>
        /// Captioning is on when the last command ending in "-captions" is start-captions; with no
        /// such command it is off.
        /// </summary>
        private bool IsCaptioning => Commands.LastOrDefault(command => command.EndsWith("-captions")) == "start-captions";

        /// <summary>
        /// Rebuilt on every read so that IsCaptioning and PairingActive are current.
        /// </summary>
        private RoomAgentHealth Health => new(
            "Event Live Captions", "1.0.0", "agent-1", "machine-1", "Ballroom A", "Harbour Hall", "North wing", "host", 0,
            IsCaptioning, "Ready", PairingActive, DateTimeOffset.UtcNow);

        public Task<RoomAgentHealth> GetRoomAgentHealthAsync() => Task.FromResult(Health);

        public Task<RoomAgentDiscoveryAnnouncement> GetRoomAgentDiscoveryAnnouncementAsync() => Task.FromResult(new RoomAgentDiscoveryAnnouncement(
            "elc-room-announcement", 1, Health.Product, Health.Version, Health.AgentId, Health.MachineId, Health.RoomName, Health.VenueName,
            Health.AreaName, "host", "10.0.0.9", ["10.0.0.9"], $"http://10.0.0.9:{port}", port, PairingActive, DateTimeOffset.UtcNow));

        public Task<RoomAgentPairingInfo> GetRoomAgentPairingInfoAsync() => Task.FromResult(new RoomAgentPairingInfo("agent-1", "Ballroom A", PairingActive, null));

        /// <summary>
        /// The inactive check comes before the PIN check, so the accepted PIN still fails when
        /// pairing is off.
        /// </summary>
        public Task<RoomAgentPairingResult> PairRoomAgentAsync(RoomAgentPairingRequest request) => Task.FromResult(
            !PairingActive ? new RoomAgentPairingResult(false, "Pairing is not active on this room.", string.Empty, null)
            : request.Pin != "482913" ? new RoomAgentPairingResult(false, "Pairing PIN did not match.", string.Empty, null)
            : new RoomAgentPairingResult(true, "Room paired.", Token, Health));

        public Task<bool> RunRoomAgentCommandAsync(string command)
        {
            Commands.Add(command);
            // Every command is recorded, but only these three names are accepted.
            return Task.FromResult(command is "start-captions" or "stop-captions" or "clear-screen");
        }
    }
}
