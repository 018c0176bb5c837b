using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// Finds room agents by sending one UDP query and collecting the announcements that come back
/// before the timeout.
/// </summary>
public sealed class RoomAgentDiscoveryClient
{
    public const int DefaultPort = 52717;
    public const string QueryMessage = "ELC-ROOM-DISCOVERY/1";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IPAddress _address;
    private readonly int _port;

    public RoomAgentDiscoveryClient(IPAddress? address = null, int port = DefaultPort)
    {
        _address = address ?? IPAddress.Broadcast;
        _port = port;
    }

    public async Task<IReadOnlyList<RoomAgentDiscoveryAnnouncement>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        await client.SendAsync(Encoding.UTF8.GetBytes(QueryMessage), new IPEndPoint(_address, _port), cancellationToken);

        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(timeout);
        var rooms = new Dictionary<string, RoomAgentDiscoveryAnnouncement>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await client.ReceiveAsync(window.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException)
            {
                continue;
            }

            try
            {
                var announcement = JsonSerializer.Deserialize<RoomAgentDiscoveryAnnouncement>(received.Buffer, JsonOptions);
                if (announcement is null || string.IsNullOrWhiteSpace(announcement.AgentId))
                {
                    continue;
                }

                // The address the reply came from is the one this machine can reach, whatever the
                // agent guessed about its own interfaces.
                var address = received.RemoteEndPoint.Address.ToString();
                rooms[announcement.AgentId] = announcement with { IpAddress = address, HttpEndpoint = $"http://{address}:{announcement.Port}" };
            }
            catch (JsonException)
            {
                // Not an announcement; other software may share the port.
            }
        }

        return rooms.Values.ToArray();
    }
}
