using Velopack;

namespace EventLiveCaptions.App;

/// <summary>
/// App.xaml is built as a page, so WPF generates no Main; this one runs Velopack's install and
/// update hooks first, then the app with the file it was opened with, if any.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App(args.FirstOrDefault());
        app.InitializeComponent();
        app.Run();
    }
}
