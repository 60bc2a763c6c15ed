namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>How the update prompt was left.</summary>
public enum UpdatePromptResult
{
    /// <summary>Postponed (or closed without a choice).</summary>
    Later,
    /// <summary>The update was downloaded and is being applied.</summary>
    Updated,
    /// <summary>A critical update was refused: the application ends.</summary>
    Exit,
}
