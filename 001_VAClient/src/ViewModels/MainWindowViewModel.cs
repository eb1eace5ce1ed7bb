/*
 * Drives the window's single page slot. It starts on sign-in, switches to the flight panel when
 * sign-in succeeds or a stored session refreshes, and returns to sign-in when the panel signs out.
 * The sign-in and flight view models are built once and reused, so their state survives page
 * switches. A settings page is made fresh on each opening and puts back whichever page was showing
 * when it closes. StartAsync is meant to run once the window is shown, and the update command only
 * reports a message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VAClient.Services;

namespace VAClient.ViewModels;

/// <summary>
/// The window's one page at a time (sign-in, the flight panel or the settings) and its menu.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly ClientSettings _settings;
    private readonly ApiClient _api;
    private readonly UpdateService _updates;
    private readonly SignInViewModel _signIn;
    private readonly FlightViewModel _flight;

    public MainWindowViewModel(ClientSettings settings, ApiClient api, AcarsTracker tracker, DiscordLoginService login, UpdateService updates)
    {
        _settings = settings;
        _api = api;
        _updates = updates;
        // Both page view models live exactly as long as this one, so their event handlers never
        // need removing.
        _signIn = new SignInViewModel(login, settings);
        _signIn.SignedIn += (_, _) => ShowFlight();
        _flight = new FlightViewModel(api, tracker, settings);
        _flight.SignedOut += (_, _) => Page = _signIn;
        Page = _signIn;
    }

    [ObservableProperty] public partial ViewModelBase Page { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUpdateStatus))]
    public partial string? UpdateStatus { get; set; }

    public bool HasUpdateStatus => !string.IsNullOrWhiteSpace(UpdateStatus);

    /// <summary>
    /// Restores a stored session and goes straight to the flight panel; without one, or when the
    /// refresh fails, the sign-in page stays.
    /// </summary>
    public async Task StartAsync()
    {
        if (!_api.HasStoredSession) return;
        try
        {
            // A null refresh result leaves the sign-in page up with no message; only portal or
            // network failures are shown there.
            if (await _api.RefreshAsync() is not null) ShowFlight();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            _signIn.ErrorMessage = ex.Message;
        }
    }

    private void ShowFlight()
    {
        Page = _flight;
        // Execute does not wait for the load, so the panel is already visible while its data
        // arrives.
        _flight.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private void OpenSettings()
    {
        // A second open while settings show would make the new page return to the old settings
        // page, so it is ignored.
        if (Page is SettingsViewModel) return;
        var from = Page;
        var settings = new SettingsViewModel(_settings);
        settings.Closed += (_, _) => Page = from;
        Page = settings;
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        UpdateStatus = "Checking for updates…";
        // The first status shows while the check runs; any outcome not listed, a failure included,
        // falls to the last arm.
        UpdateStatus = await _updates.CheckAsync() switch
        {
            UpdateOutcome.NotSupported => $"No update check: {UpdateService.UnsupportedReason}.",
            UpdateOutcome.NotInstalled => "This copy was not installed, so there is nothing to update.",
            UpdateOutcome.UpToDate => "This is the newest version.",
            UpdateOutcome.Staged => $"Version {_updates.StagedVersion} is ready; it applies the next time the client starts.",
            _ => "The update check failed; the client stays on this version.",
        };
    }
}
