using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VAClient.Services;

namespace VAClient.ViewModels;

/// <summary>
/// The sign-in page: one button that hands the pilot to Discord in the browser and waits for them.
/// </summary>
public sealed partial class SignInViewModel : ViewModelBase
{
    private readonly DiscordLoginService _login;

    public SignInViewModel(DiscordLoginService login, ClientSettings settings)
    {
        _login = login;
        Title = settings.AirlineName;
    }

    /// <summary>Raised once the pilot is signed in, so the window can show the flight panel.</summary>
    public event EventHandler? SignedIn;

    public string Title { get; }

    [ObservableProperty] public partial bool IsBusy { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    public partial string? StatusMessage { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    public partial string? ErrorMessage { get; set; }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    [RelayCommand]
    private async Task SignInAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = "Waiting for you to approve the sign-in in your browser…";
        try
        {
            await _login.SignInAsync();
            StatusMessage = null;
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            StatusMessage = null;
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
