namespace CYRIVIA.Desktop.ViewModels;

/// <summary>
/// A screen with unsaved work. Before the main window leaves it, the screen is asked through
/// RequestLeave and calls onConfirmLeave only when leaving may go on.
/// </summary>
public interface INavigationGuard
{
    void RequestLeave(Action onConfirmLeave);

    /// <summary>False once the screen's work is saved; leaving then asks nothing. A screen that
    /// does not tell is always asked.</summary>
    bool HasUnsavedWork => true;
}
