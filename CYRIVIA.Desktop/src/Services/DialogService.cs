using System.Windows;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Services;

/// <summary>Modal questions to the user from view models, over the application's dialogs.</summary>
public interface IDialogService
{
    /// <summary>Asks for a text; null when the user cancels.</summary>
    string? ShowInput(string message, string title, string defaultValue = "", string placeholder = "");

    bool ShowConfirmation(string message, string title);

    /// <summary>A confirmation for an action that cannot be undone, shown in the warning style.</summary>
    bool ShowDangerConfirmation(string message, string title);
}

public class DialogService : IDialogService
{
    private static Window? Owner => System.Windows.Application.Current?.MainWindow;

    public string? ShowInput(string message, string title, string defaultValue = "", string placeholder = "")
    {
        var dialog = new InputDialog(message, title, defaultValue, placeholder) { Owner = Owner };
        return dialog.ShowDialog() == true ? dialog.InputValue : null;
    }

    public bool ShowConfirmation(string message, string title)
        => new ConfirmDialog(message, title) { Owner = Owner }.ShowDialog() == true;

    public bool ShowDangerConfirmation(string message, string title)
        => new ConfirmDialog(message, title, isDangerous: true) { Owner = Owner }.ShowDialog() == true;
}
