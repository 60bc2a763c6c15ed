using System.Collections.Generic;

namespace CYRIVIA.Desktop.Services;

public class NavigationService : INavigationService
{
    /// <summary>
    /// The top of the stack is the current view, and nothing is removed except by GoBack.
    /// </summary>
    private readonly Stack<string> _navigationStack = new();

    /// <summary>Whether there are pages in the navigation stack (for back button).</summary>
    public bool CanGoBack => _navigationStack.Count > 1;

    /// <summary>Push a view onto the navigation stack.</summary>
    public void NavigateTo(string viewName)
    {
        // Duplicates are allowed, so navigating to the same view twice pushes it twice.
        _navigationStack.Push(viewName);
    }

    /// <summary>Pop the navigation stack to go back.</summary>
    public void GoBack()
    {
        if (CanGoBack)
        {
            _navigationStack.Pop();
        }
    }
}
