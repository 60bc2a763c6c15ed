namespace CYRIVIA.Desktop.ViewModels.Base;

/// <summary>The user's answer when leaving a form with unsaved changes.</summary>
public enum SaveAction
{
    /// <summary>Stay on the form.</summary>
    Cancel,
    /// <summary>Save the changes, then leave.</summary>
    Save,
    /// <summary>Leave without saving.</summary>
    Discard,
}
