/*
 * Declares asynchronous loading and saving of AppSettings, each cancellable through an optional
 * token.
 */
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Core.Interfaces;

public interface ISettingsService
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
