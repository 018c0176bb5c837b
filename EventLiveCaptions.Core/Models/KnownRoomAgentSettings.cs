/*
 * Describes one room agent's identity, location, network endpoint and token as settable strings
 * that start empty rather than null.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class KnownRoomAgentSettings
{
    public string AgentId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string VenueName { get; set; } = string.Empty;
    public string AreaName { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string HttpEndpoint { get; set; } = string.Empty;
    /// <summary>
    /// Port has its own nonzero default apart from HttpEndpoint, and nothing here keeps the two
    /// consistent.
    /// </summary>
    public int Port { get; set; } = 52717;
    public string Version { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
}
