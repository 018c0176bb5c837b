using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// A room this copy can command: found by discovery or added by hand, paired once it holds an
/// access token. Only saved rooms are written to KnownRoomAgents.
/// </summary>
public sealed class ControlRoomViewModel : ObservableObject
{
    private string _roomName = string.Empty;
    private string _venueName = string.Empty;
    private string _areaName = string.Empty;
    private string _hostName = string.Empty;
    private string _ipAddress = string.Empty;
    private string _httpEndpoint = string.Empty;
    private int _port;
    private string _version = string.Empty;
    private string _accessToken = string.Empty;
    private bool _isSaved;
    private string _status = "Not checked yet.";

    /// <summary>
    /// AgentId and MachineId raise no change notification, so the view does not track edits to
    /// them.
    /// </summary>
    public string AgentId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string RoomName { get => _roomName; set => SetProperty(ref _roomName, value); }
    public string VenueName { get => _venueName; set => SetProperty(ref _venueName, value); }
    public string AreaName { get => _areaName; set => SetProperty(ref _areaName, value); }
    public string HostName { get => _hostName; set => SetProperty(ref _hostName, value); }
    public string IpAddress { get => _ipAddress; set => SetProperty(ref _ipAddress, value); }
    public string HttpEndpoint { get => _httpEndpoint; set => SetProperty(ref _httpEndpoint, value); }
    public int Port { get => _port; set => SetProperty(ref _port, value); }
    public string Version { get => _version; set => SetProperty(ref _version, value); }

    /// <summary>
    /// An empty token means the room is not paired.
    /// </summary>
    public string AccessToken { get => _accessToken; set => SetProperty(ref _accessToken, value); }
    public bool IsSaved { get => _isSaved; set => SetProperty(ref _isSaved, value); }
    public string Status { get => _status; set => SetProperty(ref _status, value); }

    /// <summary>
    /// A room read from settings is saved by definition. Its Status starts as "Not checked yet.".
    /// </summary>
    public static ControlRoomViewModel FromSettings(KnownRoomAgentSettings room) => new()
    {
        AgentId = room.AgentId,
        MachineId = room.MachineId,
        RoomName = room.RoomName,
        VenueName = room.VenueName,
        AreaName = room.AreaName,
        HostName = room.HostName,
        IpAddress = room.IpAddress,
        HttpEndpoint = room.HttpEndpoint,
        Port = room.Port,
        Version = room.Version,
        AccessToken = room.AccessToken,
        IsSaved = true
    };

    /// <summary>
    /// IsSaved and Status are not written; being in KnownRoomAgents already means saved.
    /// </summary>
    public KnownRoomAgentSettings ToSettings() => new()
    {
        AgentId = AgentId,
        MachineId = MachineId,
        RoomName = RoomName,
        VenueName = VenueName,
        AreaName = AreaName,
        HostName = HostName,
        IpAddress = IpAddress,
        HttpEndpoint = HttpEndpoint,
        Port = Port,
        Version = Version,
        AccessToken = AccessToken
    };
}
