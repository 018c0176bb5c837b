namespace EventLiveCaptions.App.Services;

/// <summary>
/// What a room agent asks of the app it runs in. Calls arrive on host threads; the app marshals
/// them to its own thread.
/// </summary>
public interface IRoomAgentController
{
    Task<RoomAgentHealth> GetRoomAgentHealthAsync();

    Task<RoomAgentDiscoveryAnnouncement> GetRoomAgentDiscoveryAnnouncementAsync();

    Task<RoomAgentPairingInfo> GetRoomAgentPairingInfoAsync();

    Task<RoomAgentPairingResult> PairRoomAgentAsync(RoomAgentPairingRequest request);

    /// <summary>
    /// Runs "start-captions", "stop-captions" or "clear-screen"; false refuses any other command.
    /// </summary>
    Task<bool> RunRoomAgentCommandAsync(string command);
}

/// <summary>
/// The room's identity and what it is doing now; also the snapshot handed over on pairing.
/// </summary>
public sealed record RoomAgentHealth(
    string Product,
    string Version,
    string AgentId,
    string MachineId,
    string RoomName,
    string VenueName,
    string AreaName,
    string HostName,
    int Port,
    bool IsCaptioning,
    string SessionStatus,
    bool PairingActive,
    DateTimeOffset CapturedAt);

public sealed record RoomAgentPairingInfo(
    string AgentId,
    string RoomName,
    bool PairingActive,
    DateTimeOffset? PairingExpiresAt);

public sealed record RoomAgentPairingRequest(
    string Pin,
    string ControllerName);

/// <summary>
/// AccessToken is empty and Snapshot null when pairing is refused.
/// </summary>
public sealed record RoomAgentPairingResult(
    bool Success,
    string Message,
    string AccessToken,
    RoomAgentHealth? Snapshot);
