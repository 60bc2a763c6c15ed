/*
 * Keeps a one-letter A–Z filter and turns it into a LINQ expression tree. The constructor builds
 * the letters once. Choosing a letter through the SelectLetter command sets SelectedLetter, whose
 * generated change hook refreshes availability and then invokes OnFilterChanged. Callers ask
 * GetPredicate<T> for a prefix test on a string property they choose; it returns null when no
 * letter is active.
 */
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Shared;

public partial class LetterItem : ObservableObject
{
    public string Letter { get; set; } = string.Empty;

    [ObservableProperty]
    private bool _isAvailable;
}

public partial class AlphabetFilterViewModel : ObservableObject
{
    public Action? OnFilterChanged { get; set; }

    public List<LetterItem> Letters { get; } = new();

    /// <summary>
    /// "All" means no filter, and GetPredicate&lt;T&gt; treats it and an empty string as inactive.
    /// </summary>
    [ObservableProperty] private string _selectedLetter = "All";

    public AlphabetFilterViewModel()
    {
        InitializeLetters();
    }

    private void InitializeLetters()
    {
        var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        foreach (var c in chars)
        {
            Letters.Add(new LetterItem
            {
                Letter = c.ToString(),
                IsAvailable = false
            });
        }

        UpdateSelection();
    }

    private void UpdateSelection()
    {
        foreach (var item in Letters)
        {
            // Every letter ends up available, whatever SelectedLetter holds.
            item.IsAvailable = true;
        }
    }

    partial void OnSelectedLetterChanged(string value)
    {
        UpdateSelection();
        if (OnFilterChanged != null)
        {
            OnFilterChanged();
        }
    }

    [RelayCommand]
    private void SelectLetter(string? value)
    {
        if (value == null) return;
        // Selecting the active letter again clears the filter
        if (SelectedLetter == value)
        {
            SelectedLetter = "All";
        }
        else
        {
            SelectedLetter = value;
        }
    }

    public Expression<Func<object, bool>> GetPredicate(string columnName)
    {
       throw new NotSupportedException("Use GetPredicate<T> with specific Property Expression");
    }

    public Expression<Func<T, bool>>? GetPredicate<T>(Expression<Func<T, string?>> propertySelector)
    {
        if (SelectedLetter == "All" || string.IsNullOrEmpty(SelectedLetter))
            return null;

        // The selector's own parameter is reused so the body stays bound to it; a fresh parameter
        // would leave the body's reference undefined, and compiling the lambda would fail.
        var param = propertySelector.Parameters[0];

        var body = propertySelector.Body;
        
        // Method call: Property.StartsWith("X", StringComparison.OrdinalIgnoreCase)
        var startsWithMethod = typeof(string).GetMethod(nameof(string.StartsWith), new[] { typeof(string), typeof(StringComparison) });
        if (startsWithMethod == null) return null;

        var comparison = Expression.Constant(StringComparison.OrdinalIgnoreCase);
        // The letter is fixed as a constant: with p => p.Name and "B" the result is p =>
        // p.Name.StartsWith("B", OrdinalIgnoreCase), so a later selection needs a new predicate.
        var letterArg = Expression.Constant(SelectedLetter);
        var call = Expression.Call(body, startsWithMethod, letterArg, comparison);

        return Expression.Lambda<Func<T, bool>>(call, param);
    }
}
