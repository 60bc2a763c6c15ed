namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Opens a form or detail page of the production screens: takes the page's view model from the
/// container, lets it load, then shows it with the current screen kept for Back.
/// </summary>
internal static class SubPageOpener
{
    /// <summary>False (with nothing shown) when the page or the main window is not registered.</summary>
    public static async Task<bool> OpenAsync<T>(IServiceProvider? services, Func<T, Task> prepare) where T : BaseViewModel
    {
        if (services?.GetService(typeof(T)) is not T vm || services.GetService(typeof(MainViewModel)) is not MainViewModel main)
            return false;
        await prepare(vm);
        main.PushCurrentToHistory();
        main.CurrentViewModel = vm;
        return true;
    }
}
