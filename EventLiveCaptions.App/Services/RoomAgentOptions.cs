/*
 * Immutable positional record bundling bind address, port, identifiers, access token and place
 * names.
 */
namespace EventLiveCaptions.App.Services;

public sealed record RoomAgentOptions(
    string BindAddress,
    int Port,
    string AgentId,
    string MachineId,
    string AccessToken,
    string RoomName,
    string VenueName,
    string AreaName);
