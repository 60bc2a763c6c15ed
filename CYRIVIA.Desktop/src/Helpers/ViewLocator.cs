using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// The view of a screen's view model, for the main window's content area: the view of
/// CYRIVIA.Desktop.ViewModels.X.FooViewModel is CYRIVIA.Desktop.Views.X.FooView (or, failing that,
/// the one class named FooView). The view gets the view model as its DataContext.
/// </summary>
public class ViewLocator : DataTemplateSelector
{
    private static readonly Dictionary<Type, DataTemplate?> Templates = new();
    private static Dictionary<string, List<Type>>? _views;

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item == null) return null;
        var viewModelType = item.GetType();
        if (Templates.TryGetValue(viewModelType, out var cached)) return cached;

        var viewType = FindView(viewModelType);
        DataTemplate? template = null;
        if (viewType != null)
        {
            template = new DataTemplate(viewModelType) { VisualTree = new FrameworkElementFactory(viewType) };
            template.Seal();
        }
        Templates[viewModelType] = template;
        return template;
    }

    public static Type? FindView(Type viewModelType)
    {
        var name = viewModelType.Name;
        if (!name.EndsWith("ViewModel", StringComparison.Ordinal)) return null;
        var viewName = name[..^"Model".Length];

        _views ??= typeof(ViewLocator).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(FrameworkElement).IsAssignableFrom(t) && !typeof(Window).IsAssignableFrom(t)
                        && t.GetConstructor(Type.EmptyTypes) != null)
            .GroupBy(t => t.Name)
            .ToDictionary(g => g.Key, g => g.ToList());
        if (!_views.TryGetValue(viewName, out var candidates)) return null;

        var expectedNamespace = viewModelType.Namespace?.Replace(".ViewModels", ".Views");
        return candidates.FirstOrDefault(t => t.Namespace == expectedNamespace)
               ?? (candidates.Count == 1 ? candidates[0] : null);
    }
}
