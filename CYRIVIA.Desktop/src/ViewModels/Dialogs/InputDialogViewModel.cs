using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>
/// Asks the user for one text. OK keeps the text in Result and closes the dialog with true; Cancel
/// closes it with false and leaves Result null. A required text must not be blank, and a numeric
/// one must be a number.
/// </summary>
public partial class InputDialogViewModel : ObservableObject
{
    private readonly Window _window;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    private string _value;

    public InputDialogViewModel(Window window, string prompt, string title, string defaultValue = "",
        string placeholder = "", bool isRequired = true, bool isMultiline = false, bool isNumeric = false)
    {
        _window = window;
        Prompt = prompt;
        Title = title;
        _value = defaultValue ?? string.Empty;
        Placeholder = placeholder;
        IsRequired = isRequired;
        IsMultiline = isMultiline;
        IsNumeric = isNumeric;
    }

    public string Prompt { get; }
    public string Title { get; }
    public string Placeholder { get; }
    public bool IsRequired { get; }
    public bool IsMultiline { get; }
    /// <summary>A given text must be a number (in the user's culture).</summary>
    public bool IsNumeric { get; }

    public string? Result { get; private set; }

    private bool CanOk()
    {
        if (string.IsNullOrWhiteSpace(Value)) return !IsRequired;
        return !IsNumeric || decimal.TryParse(Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out _);
    }

    [RelayCommand(CanExecute = nameof(CanOk))]
    private void Ok()
    {
        Result = Value;
        _window.DialogResult = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        _window.DialogResult = false;
    }
}
