using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace EventLiveCaptions.App.Services;

public sealed record LicenseActivationRequest(
    string LicenseKey,
    string MachineId,
    string MachineName,
    string AppVersion);

/// <summary>
/// Status is the server's word for the licence ("active", "expired", ...); ExpiresAt is null for a
/// licence without end.
/// </summary>
public sealed record LicenseCheckResponse(
    bool Valid,
    string Status,
    string Message,
    string? MachineId,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Talks JSON to the licence server. A refusal comes back as a response carrying its reason; an
/// unreachable server throws, which the view model's offline grace relies on.
/// </summary>
public sealed class LicenseClient
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    public Task<LicenseCheckResponse?> ActivateAsync(string serverUrl, LicenseActivationRequest request, CancellationToken cancellationToken = default)
        => PostAsync(serverUrl, "api/license/activate", request, cancellationToken);

    public Task<LicenseCheckResponse?> ValidateAsync(string serverUrl, LicenseActivationRequest request, CancellationToken cancellationToken = default)
        => PostAsync(serverUrl, "api/license/validate", request, cancellationToken);

    private static async Task<LicenseCheckResponse?> PostAsync(string serverUrl, string path, LicenseActivationRequest request, CancellationToken cancellationToken)
    {
        using var response = await HttpClient.PostAsJsonAsync(serverUrl.Trim().TrimEnd('/') + "/" + path, request, cancellationToken);
        try
        {
            // Error statuses are read too: the body says why the licence was refused.
            return await response.Content.ReadFromJsonAsync<LicenseCheckResponse>(cancellationToken);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"License server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
    }
}
