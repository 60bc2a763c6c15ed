using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels;

/// <summary>
/// Base of every screen the main window shows: the page's title, description and icon name,
/// given once by the screen's constructor. Title (from BaseViewModel) starts as the page title.
/// </summary>
public abstract partial class PageViewModel : BaseViewModel
{
    [ObservableProperty]
    private string _pageTitle = string.Empty;

    [ObservableProperty]
    private string _pageDescription = string.Empty;

    [ObservableProperty]
    private string _pageIcon = string.Empty;

    /// <summary>Set once the page's first full load has run; a later visit only refreshes.</summary>
    [ObservableProperty]
    private bool _isDataInitialized;

    /// <summary>The permission code a user needs to open the page; null or empty: everyone.</summary>
    public virtual string? RequiredPermissionCode => null;

    protected PageViewModel()
    {
    }

    protected PageViewModel(string title, string description, string icon)
    {
        _pageTitle = title;
        _pageDescription = description;
        _pageIcon = icon;
        Title = title;
    }
}
