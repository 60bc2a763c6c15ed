using System.Windows;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels;

namespace CYRIVIA.Desktop;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;
    private int _versionClickCount = 0;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += LoginWindow_Loaded;
    }

    /// <summary>
    /// This runs after the template is built, so PasswordBox exists. Its Password cannot be bound,
    /// so a remembered value has to be pushed in by code.
    /// </summary>
    private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Beni hatırla işaretliyse kaydedilmiş şifreyi göster
        if (!string.IsNullOrEmpty(_viewModel.Password))
        {
            // Setting Password raises PasswordChanged, which writes the same value back into the
            // view model.
            PasswordBox.Password = _viewModel.Password;
        }
        // Focus goes to the username field even when a password was restored.
        UsernameBox.Focus();
    }

    // Versiyona 7x tıklama
    private void VersionLabel_Click(object sender, MouseButtonEventArgs e)
    {
        _versionClickCount++;
        if (_versionClickCount >= 7)
        {
            _versionClickCount = 0;
#if DEBUG
            _viewModel.Username = "admin";
            PasswordBox.Password = "admin123";
#endif
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Application.Current.Shutdown();
    }

    // Şifre kutusu her değiştiğinde ViewModel'e kopyala (floating label için)
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // The view model gets the password only through this handler, because PasswordBox.Password
        // has no binding.
        _viewModel.Password = PasswordBox.Password;
    }

    // Şifre kutusu focus durumu (floating label için)
    private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        _viewModel.IsPasswordFocused = true;
    }

    private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _viewModel.IsPasswordFocused = false;
    }

    private void UsernameBox_GotFocus(object sender, RoutedEventArgs e)
    {
        _viewModel.IsPasswordFocused = false;
    }

    // Enter tuşu — Kullanıcı adı veya şifre alanında basılırsa giriş yap
    private void LoginField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // When the command cannot run, Enter is left unhandled and keeps routing.
            if (_viewModel.LoginCommand.CanExecute(null))
            {
                _viewModel.LoginCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    // GIF yüklendiğinde yedek görseli gizle
    private void LoginGif_AnimationLoaded(object sender, RoutedEventArgs e)
    {
        GifFallback.Visibility = Visibility.Collapsed;
    }

    private void LoginGif_AnimationCompleted(object sender, RoutedEventArgs e)
    {
    }
}
