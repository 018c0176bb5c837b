/*
 * Holds one room agent discovery announcement as an immutable positional record of identity,
 * location, network and pairing fields.
 */
namespace EventLiveCaptions.App.Services;

/// <summary>
/// Record equality compares IpAddresses by reference, not element by element, so equal address
/// lists in separate instances make announcements unequal.
/// </summary>
public sealed record RoomAgentDiscoveryAnnouncement(
    string MessageType,
    int ProtocolVersion,
    string Product,
    string Version,
    string AgentId,
    string MachineId,
    string RoomName,
    string VenueName,
    string AreaName,
    string HostName,
    string IpAddress,
    IReadOnlyList<string> IpAddresses,
    string HttpEndpoint,
    int Port,
    bool PairingActive,
    DateTimeOffset CapturedAt);
