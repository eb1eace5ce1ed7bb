using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VAClient.Services;

namespace VAClient.ViewModels;

/// <summary>
/// The settings a pilot may change: the portal's address and whether the window starts minimised.
/// They are written to the user's own settings file, over the shipped ones.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly ClientSettings _settings;

    public SettingsViewModel(ClientSettings settings)
    {
        _settings = settings;
        PortalUrl = settings.ApiBaseUrl;
        StartMinimised = settings.StartMinimised;
        Note = $"This session talks to {settings.ApiBaseUrl}.";
    }

    /// <summary>Raised when the pilot is done, to go back to the panel the settings came from.</summary>
    public event EventHandler? Closed;

    [ObservableProperty] public partial string PortalUrl { get; set; }
    [ObservableProperty] public partial bool StartMinimised { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    public partial string? StatusMessage { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasInfoMessage))]
    public partial string? InfoMessage { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    public partial string? ErrorMessage { get; set; }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool HasInfoMessage => !string.IsNullOrWhiteSpace(InfoMessage);

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string Note { get; }

    public string SettingsPath => ClientSettings.UserFilePath;

    /// <summary>
    /// How long ago something happened, in its largest whole unit: "12s ago", "3m ago", "2h ago",
    /// "4d ago". A time in the future reads as "0s ago".
    /// </summary>
    public static string Age(TimeSpan age) => age switch
    {
        { TotalMinutes: < 1 } => $"{Math.Max(0, (int)age.TotalSeconds)}s ago",
        { TotalHours: < 1 } => $"{(int)age.TotalMinutes}m ago",
        { TotalDays: < 1 } => $"{(int)age.TotalHours}h ago",
        _ => $"{(int)age.TotalDays}d ago",
    };

    [RelayCommand]
    private void Save()
    {
        StatusMessage = null;
        InfoMessage = null;
        ErrorMessage = null;

        var url = PortalUrl?.Trim() ?? string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ErrorMessage = $"\"{url}\" is not an http or https address, so nothing was saved.";
            return;
        }

        try
        {
            new ClientSettings { ApiBaseUrl = url, AirlineName = _settings.AirlineName, StartMinimised = StartMinimised }.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorMessage = $"The settings could not be saved: {ex.Message}";
            return;
        }

        StatusMessage = "Saved.";
        // The HttpClient's address is fixed when the client starts.
        if (!string.Equals(url, _settings.ApiBaseUrl, StringComparison.Ordinal))
            InfoMessage = "The new portal address applies the next time the client starts.";
    }

    [RelayCommand]
    private void Done() => Closed?.Invoke(this, EventArgs.Empty);
}
