/*
 * Signs the user in through IAuthService and can keep the entered credentials in a small JSON file
 * between runs. The constructor loads any saved credentials into the form. LoginAsync calls the
 * service and, only on success, saves or deletes that file according to RememberMe before raising
 * LoginSuccessful. LoginCommand can run only when the model is not busy and both fields are
 * filled, and its enabled state is refreshed whenever Username, Password or the busy flag changes.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels;

/// <summary>
/// The login form. A successful sign-in raises LoginSuccessful, on which App opens the main
/// window. With "remember me" the user name and password are kept in the user's profile
/// (%LOCALAPPDATA%\CYRIVIA\giris.json) and filled in at the next start.
/// </summary>
public partial class LoginViewModel : BaseViewModel
{
    /// <summary>
    /// One file per operating-system user; saving after another account's login replaces the
    /// earlier entry.
    /// </summary>
    private static readonly string HatirlaDosyasi = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRIVIA", "giris.json");

    private readonly IAuthService _authService;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberMe;

    /// <summary>Drives the floating label of the password box.</summary>
    [ObservableProperty]
    private bool _isPasswordFocused;

    public string VersionText { get; } = "v" + UpdateService.GetCurrentVersion();

    public event Action? LoginSuccessful;

    public LoginViewModel(IAuthService authService)
    {
        _authService = authService;
        Title = "CYRIVIA ERP";
        HatirlananiYukle();
    }

    /// <summary>
    /// The user name needs non-space text, while the password only has to be non-empty.
    /// </summary>
    private bool CanLogin() => !IsLoading && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrEmpty(Password);

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        ClearError();
        IsLoading = true;
        // IsLoading is not tied to the command by attribute, so the enabled state is refreshed by
        // hand here and in finally, which disables the button during the call.
        LoginCommand.NotifyCanExecuteChanged();
        try
        {
            // A false result means wrong credentials, whereas an exception from the service is
            // reported as a database connection failure.
            if (!await _authService.LoginAsync(Username, Password))
            {
                SetError("Kullanıcı adı veya şifre hatalı.");
                return;
            }
            // The file is written only after a successful sign-in, so a mistyped password never
            // overwrites stored credentials.
            Hatirla();
            // Raised only after a successful sign-in, once the remember step has run; a failed
            // attempt raises nothing.
            LoginSuccessful?.Invoke();
        }
        catch (Exception ex)
        {
            SetError($"Veritabanına bağlanılamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
            LoginCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Shape of the stored JSON, with the properties Username and Password.
    /// </summary>
    private sealed record HatirlananGiris(string Username, string Password);

    private void HatirlananiYukle()
    {
        try
        {
            if (!File.Exists(HatirlaDosyasi)) return;
            var kayit = JsonSerializer.Deserialize<HatirlananGiris>(File.ReadAllText(HatirlaDosyasi));
            // A file holding JSON null yields null and leaves the form empty.
            if (kayit == null) return;
            Username = kayit.Username;
            Password = kayit.Password;
            // Ticked, so the next successful login keeps the file instead of deleting it.
            RememberMe = true;
        }
        catch { }
    }

    private void Hatirla()
    {
        // Any file error here is swallowed: the login still succeeds, and only the remembering is
        // lost.
        try
        {
            // With RememberMe off, a successful login removes any stored credentials.
            if (!RememberMe)
            {
                if (File.Exists(HatirlaDosyasi)) File.Delete(HatirlaDosyasi);
                return;
            }
            // Creates the folder on the first save; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(HatirlaDosyasi)!);
            File.WriteAllText(HatirlaDosyasi, JsonSerializer.Serialize(new HatirlananGiris(Username, Password)));
        }
        catch { }
    }
}
