using Avalonia;
using VAClient.Services;

namespace VAClient;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must see the raw arguments before any UI exists.
        UpdateService.Bootstrap(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
