/*
 * Wraps each room-agent route in one call. SendAsync joins the endpoint and path, adds a bearer
 * token when one is given, sends any body as JSON, and turns the answer into a result or an
 * exception. Health and pairing go without a token, while status and commands need the token that
 * pairing returned.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// The controller side of the room agent's HTTP API.
/// </summary>
public sealed class RoomAgentControlClient
{
    /// <summary>
    /// Shared by every call, so a room that does not answer within 10 seconds fails the call.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    public Task<RoomAgentHealth> GetHealthAsync(string endpoint, CancellationToken cancellationToken = default)
        => SendAsync<RoomAgentHealth>(HttpMethod.Get, endpoint, "api/health", null, null, cancellationToken);

    public Task<RoomAgentHealth> GetStatusAsync(string endpoint, string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<RoomAgentHealth>(HttpMethod.Get, endpoint, "api/status", accessToken, null, cancellationToken);

    public Task<RoomAgentPairingResult> PairAsync(string endpoint, RoomAgentPairingRequest request, CancellationToken cancellationToken = default)
        => SendAsync<RoomAgentPairingResult>(HttpMethod.Post, endpoint, "api/pairing", null, request, cancellationToken);

    /// <summary>
    /// The command is escaped into the single path segment that the host reads as {command}.
    /// </summary>
    public Task<RoomAgentHealth> SendCommandAsync(string endpoint, string accessToken, string command, CancellationToken cancellationToken = default)
        => SendAsync<RoomAgentHealth>(HttpMethod.Post, endpoint, "api/commands/" + Uri.EscapeDataString(command), accessToken, null, cancellationToken);

    private static async Task<T> SendAsync<T>(HttpMethod method, string endpoint, string path, string? accessToken, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, endpoint.Trim().TrimEnd('/') + "/" + path);
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        // A 401 gets its own exception type, so callers can tell a rejected token apart from other
        // failures.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException("The room refused the access token; pair with it again.");
        }

        // The host answers a refusal (403) with the full result; any other failure carries only
        // a message.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Forbidden)
        {
            var refusal = await response.Content.ReadFromJsonAsync<RoomAgentMessage>(cancellationToken);
            throw new HttpRequestException(refusal?.Message ?? $"Room answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }

        // A refused pairing (403) reaches this point and returns its result with Success false; a
        // null body throws instead.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new InvalidDataException("The room sent an empty answer.");
    }
}
