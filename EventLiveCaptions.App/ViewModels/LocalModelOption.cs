using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// One catalogue entry in a model picker, with whether it is on disk yet.
/// </summary>
public sealed class LocalModelOption : ObservableObject
{
    private LocalModelState _state;

    public LocalModelOption(LocalModelState state)
    {
        _state = state;
    }

    public LocalModelInfo Model => _state.Model;

    public string LocalPath => _state.LocalPath;

    public bool IsDownloaded => _state.IsDownloaded;

    /// <summary>
    /// Entries without a download address, such as the translation placeholder, need a folder
    /// chosen by hand.
    /// </summary>
    public bool IsDownloadable => !string.IsNullOrWhiteSpace(Model.DownloadUri);

    public string DisplayText => Model.DisplayName + (IsDownloaded ? " (downloaded)" : string.Empty);

    public void UpdateState(LocalModelState state)
    {
        _state = state;
        OnPropertyChanged(nameof(LocalPath));
        OnPropertyChanged(nameof(IsDownloaded));
        OnPropertyChanged(nameof(DisplayText));
    }
}
