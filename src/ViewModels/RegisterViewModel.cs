/*
 * Backs the registration form. The command's CanExecute requires a non-blank e-mail, first name
 * and last name and that no request is running. On execution, local checks run first, then the
 * server call. Every outcome is written to one of two message properties, and a successful
 * registration also sets a flag the view can react to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DokuSuche.Helpers;
using DokuSuche.Services;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace DokuSuche.ViewModels;

/// <summary>
/// ViewModel für Registrierungs-Screen
/// </summary>
public partial class RegisterViewModel : ObservableObject
{
    private readonly ApiClient _apiClient;

    /// <summary>
    /// Changes to e-mail and names re-query CanRegister. The password fields don't, because
    /// CanRegister does not read them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    private string _email = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private string _passwordWiederholen = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    private string _vorname = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RegisterCommand))]
    private string _nachname = "";

    [ObservableProperty]
    private bool _istBeschaeftigt;

    [ObservableProperty]
    private string _fehlermeldung = "";

    [ObservableProperty]
    private string _erfolgsmeldung = "";

    [ObservableProperty]
    private bool _registrierungErfolgreich;

    /// <summary>
    /// Sent with the registration request. It defaults to "de".
    /// </summary>
    public string Language { get; set; } = "de";

    public RegisterViewModel(ApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    [RelayCommand(CanExecute = nameof(CanRegister))]
    private async Task RegisterAsync()
    {
        // Both messages are cleared so that only the current attempt's outcome is shown.
        Fehlermeldung = "";
        Erfolgsmeldung = "";

        // Validation writes its own message and returns before the busy flag is set.
        if (!ValidiereEingaben()) return;

        try
        {
            IstBeschaeftigt = true;

            // The e-mail and names are trimmed. The password is sent exactly as typed, so
            // surrounding spaces count.
            var response = await _apiClient.RegisterAsync(
                Email.Trim(),
                Password,
                Vorname.Trim(),
                Nachname.Trim(),
                Language);

            // A 2xx answer can still carry Success false. Its message is shown as an error.
            if (response.Success)
            {
                Erfolgsmeldung = response.Message;
                RegistrierungErfolgreich = true;
            }
            else
            {
                Fehlermeldung = response.Message;
            }
        }
        catch (ApiException ex)
        {
            Fehlermeldung = ex.Message;
        }
        catch (System.Exception)
        {
            // Any other exception, such as a network failure, shows a localized generic message.
            Fehlermeldung = L("reg.error_unexpected");
        }
        finally
        {
            IstBeschaeftigt = false;
        }
    }

    private bool CanRegister()
        => !IstBeschaeftigt && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Vorname) && !string.IsNullOrWhiteSpace(Nachname);

    /// <summary>
    /// Checks run in order: e-mail format, names, password of at least 8 characters, then the
    /// repeated password. The first failure sets the message. For example, "abcdefg" has 7
    /// characters and fails the length check even when both fields match.
    /// </summary>
    private bool ValidiereEingaben()
    {
        // Email-Format
        var emailAttr = new EmailAddressAttribute();
        if (!emailAttr.IsValid(Email))
        {
            Fehlermeldung = L("reg.val_email");
            return false;
        }

        if (string.IsNullOrWhiteSpace(Vorname) || string.IsNullOrWhiteSpace(Nachname))
        {
            Fehlermeldung = L("reg.val_name");
            return false;
        }

        if (string.IsNullOrWhiteSpace(Password) || Password.Length < 8)
        {
            Fehlermeldung = L("reg.val_password");
            return false;
        }

        if (Password != PasswordWiederholen)
        {
            Fehlermeldung = L("reg.val_password_match");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks up the localized text for a key through the shared LanguageManager instance.
    /// </summary>
    private static string L(string key) => LanguageManager.Instance.Get(key);
}
