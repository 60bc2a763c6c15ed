namespace CYRIVIA.Desktop.ViewModels;

/// <summary>
/// A screen with unsaved work. Before the main window leaves it, the screen is asked through
/// RequestLeave and calls onConfirmLeave only when leaving may go on.
/// </summary>
public interface INavigationGuard
{
    void RequestLeave(Action onConfirmLeave);
}
