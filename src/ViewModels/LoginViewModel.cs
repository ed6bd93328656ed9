/*
 * Holds the sign-in form and runs the login. LoginAsync clears the old message, stops on a blank
 * e-mail or password, then calls ApiClient.LoginAsync with the trimmed e-mail; success sets
 * LoginErfolgreich, and each kind of failure sets its own localized Fehlermeldung.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DokuSuche.Helpers;
using DokuSuche.Services;

namespace DokuSuche.ViewModels;

/// <summary>
/// ViewModel für Login-Screen
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly ApiClient _apiClient;

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _fehlermeldung = "";

    [ObservableProperty]
    private bool _loginErfolgreich;

    public LoginViewModel(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        Fehlermeldung = "";

        if (string.IsNullOrWhiteSpace(Email))
        {
            Fehlermeldung = L("login.val_email");
            return;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            Fehlermeldung = L("login.val_password");
            return;
        }

        // The filtered 401 catch comes first, so wrong credentials get their own text and not the
        // general ApiException text with the server message.
        try
        {
            await _apiClient.LoginAsync(Email.Trim(), Password);
            LoginErfolgreich = true;
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            Fehlermeldung = L("login.error_credentials");
        }
        catch (ApiException ex)
        {
            Fehlermeldung = $"{L("login.error_prefix")}: {ex.Message}";
        }
        catch (Exception)
        {
            Fehlermeldung = L("login.error_connection");
        }
    }

    private static string L(string key) => LanguageManager.Instance.Get(key);
}
