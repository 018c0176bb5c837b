using System.Net.NetworkInformation;
using System.Net.Sockets;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.Storage.Settings;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// The room agent as seen from both sides: what this room reports and runs for a controller, and
/// the rooms this copy controls.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Reported as the product in both health and discovery announcements.
    /// </summary>
    private const string RoomAgentProduct = "Event Live Captions";

    /// <summary>
    /// Returns false for an unknown command so the caller can refuse it; the status line changes
    /// only for known ones.
    /// </summary>
    public async Task<bool> RunRoomAgentCommandAsync(string command)
    {
        // Commands change captioning state, which belongs to the UI thread.
        if (!_dispatcher.CheckAccess())
            return await await _dispatcher.InvokeAsync(() => RunRoomAgentCommandAsync(command));

        switch (command)
        {
            case "start-captions":
                await StartCaptionsAsync();
                break;
            case "stop-captions":
                await StopCaptionsAsync();
                break;
            case "clear-screen":
                await ClearScreenInternalAsync(showConfirmation: false);
                break;
            default:
                return false;
        }

        RoomAgentStatus = "Room command run: " + command;
        return true;
    }

    /// <summary>
    /// Reports the saved room settings, the ones the running host was started with.
    /// </summary>
    private RoomAgentHealth CreateRoomAgentHealth()
        => new(
            RoomAgentProduct,
            GetAppVersion(),
            _roomAgentId,
            _machineId,
            _settings.RoomAgentRoomName ?? string.Empty,
            _settings.RoomAgentVenueName ?? string.Empty,
            _settings.RoomAgentAreaName ?? string.Empty,
            Environment.MachineName,
            Math.Clamp(_settings.RoomAgentPort, 1024, 65535),
            IsCaptioning,
            SessionStatus,
            IsRoomPairingActive(),
            DateTimeOffset.UtcNow);

    private RoomAgentDiscoveryAnnouncement CreateRoomAgentDiscoveryAnnouncement()
    {
        var health = CreateRoomAgentHealth();
        // Only IPv4 addresses of adapters that are up and not loopback are listed.
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => address.Address.ToString())
            .Distinct()
            .ToArray();
        // A wildcard bind is reachable on every address, so the first one is announced.
        var bindAddress = _settings.RoomAgentBindAddress?.Trim();
        var ipAddress = string.IsNullOrWhiteSpace(bindAddress) || bindAddress is "0.0.0.0" or "*"
            ? addresses.FirstOrDefault() ?? "127.0.0.1"
            : bindAddress;
        return new RoomAgentDiscoveryAnnouncement(
            "elc-room-announcement",
            1,
            health.Product,
            health.Version,
            health.AgentId,
            health.MachineId,
            health.RoomName,
            health.VenueName,
            health.AreaName,
            health.HostName,
            ipAddress,
            addresses,
            $"http://{ipAddress}:{health.Port}",
            health.Port,
            health.PairingActive,
            health.CapturedAt);
    }

    private RoomAgentPairingInfo CreateRoomAgentPairingInfo()
        => new(_roomAgentId, _settings.RoomAgentRoomName ?? string.Empty, IsRoomPairingActive(), IsRoomPairingActive() ? _roomAgentPairingExpiresAtUtc : null);

    /// <summary>
    /// No expiry, or one in the past, means pairing is closed.
    /// </summary>
    private bool IsRoomPairingActive()
        => _roomAgentPairingExpiresAtUtc is { } expires && expires > DateTimeOffset.UtcNow;

    /// <summary>
    /// Gives the room an id and an access token when it has none, in the view and in settings.
    /// </summary>
    private void EnsureRoomAgentToken()
    {
        // The token comes from the view, then from settings, and only then is a new one made. It
        // is then stored back, so view and settings agree.
        if (string.IsNullOrWhiteSpace(RoomAgentAccessToken))
            RoomAgentAccessToken = string.IsNullOrWhiteSpace(_settings.RoomAgentAccessToken) ? GenerateRoomAgentToken() : _settings.RoomAgentAccessToken;

        if (string.IsNullOrWhiteSpace(_settings.RoomAgentAccessToken))
            _settings.RoomAgentAccessToken = RoomAgentAccessToken;

        if (string.IsNullOrWhiteSpace(_roomAgentId))
            _roomAgentId = string.IsNullOrWhiteSpace(_settings.RoomAgentId) ? GenerateRoomAgentToken() : _settings.RoomAgentId;

        _settings.RoomAgentId = _roomAgentId;
    }

    /// <summary>
    /// The same form of token the settings service generates for a fresh install.
    /// </summary>
    private static string GenerateRoomAgentToken() => JsonSettingsService.GenerateRoomAgentToken();

    private ControlRoomViewModel MergeControlRoom(RoomAgentDiscoveryAnnouncement announcement)
    {
        // Matching by agent id comes first, so a room that changed address updates its entry
        // instead of adding a second one.
        var room = FindOrAddControlRoom(announcement.AgentId, announcement.HttpEndpoint);
        room.AgentId = announcement.AgentId;
        room.MachineId = announcement.MachineId;
        room.RoomName = announcement.RoomName;
        room.VenueName = announcement.VenueName;
        room.AreaName = announcement.AreaName;
        room.HostName = announcement.HostName;
        room.IpAddress = announcement.IpAddress;
        room.HttpEndpoint = announcement.HttpEndpoint;
        room.Port = announcement.Port;
        room.Version = announcement.Version;
        room.Status = announcement.PairingActive ? "Discovered; pairing open." : "Discovered.";
        return room;
    }

    private ControlRoomViewModel MergeControlRoom(RoomAgentHealth health, string endpoint)
    {
        // The endpoint the user gave wins, and the IP shown is that endpoint's host.
        var room = FindOrAddControlRoom(health.AgentId, endpoint);
        room.HttpEndpoint = endpoint;
        room.IpAddress = new Uri(endpoint).Host;
        ApplyRoomHealth(room, health);
        return room;
    }

    private ControlRoomViewModel FindOrAddControlRoom(string agentId, string endpoint)
    {
        // A blank agent id never matches by id, so such rooms fall back to endpoint matching. Both
        // comparisons ignore case.
        var room =
            ControlRooms.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(agentId) && string.Equals(candidate.AgentId, agentId, StringComparison.OrdinalIgnoreCase)) ??
            ControlRooms.FirstOrDefault(candidate => string.Equals(candidate.HttpEndpoint, endpoint, StringComparison.OrdinalIgnoreCase));
        if (room is null)
        {
            room = new ControlRoomViewModel();
            // A new room is unsaved; it reaches settings only once paired.
            ControlRooms.Add(room);
        }

        return room;
    }

    /// <summary>
    /// Endpoint, IP, token and saved state are left untouched.
    /// </summary>
    private static void ApplyRoomHealth(ControlRoomViewModel room, RoomAgentHealth health)
    {
        room.AgentId = health.AgentId;
        room.MachineId = health.MachineId;
        room.RoomName = health.RoomName;
        room.VenueName = health.VenueName;
        room.AreaName = health.AreaName;
        room.HostName = health.HostName;
        room.Port = health.Port;
        room.Version = health.Version;
        room.Status = (health.IsCaptioning ? "Captioning" : "Not captioning") + " - " + health.SessionStatus;
    }

    private async Task SaveKnownControlRoomsAsync()
    {
        // Rooms that were discovered but not saved are not written and are gone after a restart.
        _settings.KnownRoomAgents = ControlRooms.Where(room => room.IsSaved).Select(room => room.ToSettings()).ToList();
        await _settingsService.SaveAsync(_settings);
    }

    private string BuildManualRoomEndpoint()
        => $"http://{ManualRoomHost.Trim()}:{Math.Clamp(ManualRoomPort, 1, 65535)}";

    private async Task PairSelectedRoomAsync()
    {
        if (SelectedControlRoom is not { } room)
        {
            RoomControlStatus = "Select a room first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(RoomPairingPin))
        {
            RoomControlStatus = "Enter the pairing PIN shown on the room first.";
            return;
        }

        try
        {
            RoomControlStatus = $"Pairing with {room.RoomName}...";
            // This machine's name goes to the room as the controller's name.
            var result = await _roomAgentControlClient.PairAsync(room.HttpEndpoint, new RoomAgentPairingRequest(RoomPairingPin.Trim(), Environment.MachineName));
            if (!result.Success)
            {
                RoomControlStatus = "Pairing refused: " + result.Message;
                return;
            }

            // A paired room is kept, so its token survives a restart.
            room.AccessToken = result.AccessToken;
            room.IsSaved = true;
            if (result.Snapshot is not null)
                ApplyRoomHealth(room, result.Snapshot);

            // The PIN is cleared only after a successful pairing, so a refused PIN can be
            // corrected in place.
            RoomPairingPin = string.Empty;
            await SaveKnownControlRoomsAsync();
            RoomControlStatus = $"Paired with {room.RoomName}.";
        }
        catch (Exception ex)
        {
            RoomControlStatus = "Pairing failed: " + ex.Message;
        }
    }

    private async Task RefreshSelectedRoomAsync()
    {
        if (SelectedControlRoom is not { } room)
        {
            RoomControlStatus = "Select a room first.";
            return;
        }

        try
        {
            // A paired room is asked with its token, which also proves the token still works.
            var health = string.IsNullOrWhiteSpace(room.AccessToken)
                ? await _roomAgentControlClient.GetHealthAsync(room.HttpEndpoint)
                : await _roomAgentControlClient.GetStatusAsync(room.HttpEndpoint, room.AccessToken);
            ApplyRoomHealth(room, health);
            RoomControlStatus = $"{room.RoomName}: {room.Status}";
        }
        catch (Exception ex)
        {
            // The token is kept on failure; only the status changes.
            room.Status = "Unreachable: " + ex.Message;
            RoomControlStatus = "Room refresh failed: " + ex.Message;
        }
    }

    private async Task SendSelectedRoomCommandAsync(string command)
    {
        if (SelectedControlRoom is not { } room)
        {
            RoomControlStatus = "Select a room first.";
            return;
        }

        // Commands are never sent unpaired, since the room needs a token for them.
        if (string.IsNullOrWhiteSpace(room.AccessToken))
        {
            RoomControlStatus = $"Pair with {room.RoomName} before sending commands.";
            return;
        }

        try
        {
            var health = await _roomAgentControlClient.SendCommandAsync(room.HttpEndpoint, room.AccessToken, command);
            ApplyRoomHealth(room, health);
            RoomControlStatus = $"Sent {command} to {room.RoomName}. {room.Status}";
        }
        catch (Exception ex)
        {
            RoomControlStatus = $"Command {command} failed: " + ex.Message;
        }
    }

    private void RemoveSelectedRoom()
    {
        if (SelectedControlRoom is not { } room)
        {
            RoomControlStatus = "Select a room first.";
            return;
        }

        ControlRooms.Remove(room);
        // The selection moves to the first remaining room, or to null when none is left.
        SelectedControlRoom = ControlRooms.FirstOrDefault();
        RoomControlStatus = $"Removed {room.RoomName}.";
        // The save is not awaited, so the removal shows at once.
        _ = SaveKnownControlRoomsAsync();
    }
}
