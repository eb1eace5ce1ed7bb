/*
 * Builds the client's services once per window. Settings come first because the portal address and
 * the window title come from them. One HttpClient and one token store are shared through the API
 * client, and the stored session is restored only after the window has opened.
 */
using System.Net.Http;
using Avalonia.Controls;
using VAClient.Services;
using VAClient.ViewModels;

namespace VAClient.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // The client's parts, made once for the life of the window.
        var settings = ClientSettings.Load();
        var http = new HttpClient { BaseAddress = new Uri(settings.ApiBaseUrl) };
        var api = new ApiClient(http, new TokenStore());
        var tracker = new AcarsTracker(api, ISimTelemetrySource.Create());
        var viewModel = new MainWindowViewModel(settings, api, tracker, new DiscordLoginService(api), UpdateService.Create());

        Title = settings.AirlineName;
        DataContext = viewModel;
        if (settings.StartMinimised) WindowState = WindowState.Minimized;
        Opened += async (_, _) => await viewModel.StartAsync();
    }
}
