using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>
/// Asks what to do with a form's unsaved changes: save them, discard them or stay on the form.
/// Save and discard close the dialog with a true result; cancel closes it with false.
/// </summary>
public partial class UnsavedChangesDialogViewModel
{
    private readonly Window _window;

    public UnsavedChangesDialogViewModel(Window window, List<ChangeDetail> changes)
    {
        _window = window;
        Changes = changes;
    }

    /// <summary>The fields that changed, with their old and new values.</summary>
    public List<ChangeDetail> Changes { get; }

    public SaveAction SaveResult { get; private set; } = SaveAction.Cancel;

    [RelayCommand]
    private void Save() => Close(SaveAction.Save, true);

    [RelayCommand]
    private void Discard() => Close(SaveAction.Discard, true);

    [RelayCommand]
    private void Cancel() => Close(SaveAction.Cancel, false);

    private void Close(SaveAction action, bool result)
    {
        SaveResult = action;
        _window.DialogResult = result;
    }
}
