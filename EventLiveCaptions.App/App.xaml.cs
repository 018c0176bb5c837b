/*
 * Hosts the WPF application: at startup it installs handlers for unhandled exceptions from the UI
 * thread, the app domain and unobserved tasks. It then builds the main view model from concrete
 * services and shows the main window bound to it. Only after that does it initialize the view
 * model asynchronously, passing the optional startup settings file. On exit it disposes the view
 * model.
 */
using EventLiveCaptions.Audio.Capture;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.App.ViewModels;
using EventLiveCaptions.Core.Services;
using EventLiveCaptions.Storage.Settings;
using EventLiveCaptions.Storage.Transcripts;
using EventLiveCaptions.Transcription.Providers;
using EventLiveCaptions.Translation.Providers;
using System.Windows;

namespace EventLiveCaptions.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, and is passed as is to
    /// InitializeAsync.
    /// </summary>
    private readonly string? _startupSettingsFile;
    private MainViewModel? _viewModel;

    public App()
    {
    }

    public App(string? startupSettingsFile)
    {
        _startupSettingsFile = startupSettingsFile;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking the exception handled keeps the application running after a UI-thread error; the
        // user sees a warning instead.
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error(args.Exception, "Unhandled UI exception.");
            MessageBox.Show(
                "Event Live Captions recovered from an app error:" + Environment.NewLine + args.Exception.Message,
                "Event Live Captions",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object, so non-Exception values are not logged.
            if (args.ExceptionObject is Exception exception)
            {
                AppLog.Error(exception, "Unhandled app-domain exception.");
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error(args.Exception, "Unobserved task exception.");
            // SetObserved stops the task exception from being escalated further after it is
            // logged.
            args.SetObserved();
        };

        AppLog.Info("Event Live Captions starting.");
        FileAssociationService.RegisterCurrentUserAssociations();
        // A lambda is used because _viewModel is only assigned in the next statement; the display
        // reads the field when it calls it, not now.
        var overlayDisplay = new WpfOutputDisplayService(() => _viewModel);
        _viewModel = new MainViewModel(
            new JsonSettingsService(),
            new TranscriptStorageService(),
            new CaptionSessionService(),
            new TextFilterService(),
            new NAudioCaptureService(),
            new LocalModelService(),
            new MockTranscriptionProvider(),
            new LocalWhisperTranscriptionProvider(),
            new LocalOnlyTranslationProvider(),
            overlayDisplay,
            Dispatcher);
        var window = new MainWindow { DataContext = _viewModel };
        MainWindow = window;
        window.Show();
        // The window is shown first so it appears while initialization, including settings
        // loading, is still running.
        await _viewModel.InitializeAsync(_startupSettingsFile);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Info("Event Live Captions exiting.");
        // The null check covers an exit that happens before OnStartup assigned the view model.
        _viewModel?.Dispose();
        base.OnExit(e);
    }
}
