using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>
/// A yes/no question. Confirm closes the dialog with true, Cancel with false. A dangerous action
/// is shown in the warning style; details, when given, show under the message.
/// </summary>
public partial class ConfirmDialogViewModel : ObservableObject
{
    private readonly Window _window;

    [ObservableProperty]
    private string _confirmButtonText = "Evet";

    [ObservableProperty]
    private string _cancelButtonText = "Vazgeç";

    public ConfirmDialogViewModel(Window window, string message, string title, bool isDangerous = false, string? details = null)
    {
        _window = window;
        Message = message;
        Title = title;
        IsDangerous = isDangerous;
        Details = details;
    }

    public string Message { get; }
    public string Title { get; }
    public bool IsDangerous { get; }
    public string? Details { get; }
    public bool HasDetails => !string.IsNullOrWhiteSpace(Details);

    [RelayCommand]
    private void Confirm() => _window.DialogResult = true;

    [RelayCommand]
    private void Cancel() => _window.DialogResult = false;
}
