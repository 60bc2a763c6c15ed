/*
 * Code-behind for an overlay that warns about unsaved line items when the user leaves a page. It
 * loads its XAML and adds four bindable dependency properties: a title, a line count, a flag that
 * shows the draft option, and the draft hint text. The markup displays these values, and the class
 * has no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Shared;

/// <summary>
/// Sayfadan çıkış onay overlay'i.
/// </summary>
public partial class LeaveConfirmOverlay : UserControl
{
    public LeaveConfirmOverlay()
    {
        InitializeComponent();
    }

    // --- Dependency Properties ---

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(LeaveConfirmOverlay),
            new PropertyMetadata("Kaydedilmemiş Kalemler"));

    public string Title
    {
        // The cast is valid because the property is registered as string; until something sets or
        // binds it, the metadata default is returned.
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Defaults to 0, so an overlay whose host binds nothing reports zero lines.
    /// </summary>
    public static readonly DependencyProperty LineCountProperty =
        DependencyProperty.Register(nameof(LineCount), typeof(int), typeof(LeaveConfirmOverlay),
            new PropertyMetadata(0));

    public int LineCount
    {
        get => (int)GetValue(LineCountProperty);
        set => SetValue(LineCountProperty, value);
    }

    /// <summary>
    /// Defaults to true, so the draft option is offered unless a host explicitly sets it false.
    /// </summary>
    public static readonly DependencyProperty ShowDraftOptionProperty =
        DependencyProperty.Register(nameof(ShowDraftOption), typeof(bool), typeof(LeaveConfirmOverlay),
            new PropertyMetadata(true));

    public bool ShowDraftOption
    {
        get => (bool)GetValue(ShowDraftOptionProperty);
        set => SetValue(ShowDraftOptionProperty, value);
    }

    public static readonly DependencyProperty DraftSubTextProperty =
        DependencyProperty.Register(nameof(DraftSubText), typeof(string), typeof(LeaveConfirmOverlay),
            new PropertyMetadata("Taslak olarak kaydedilir, daha sonra devam edebilirsiniz"));

    public string DraftSubText
    {
        get => (string)GetValue(DraftSubTextProperty);
        set => SetValue(DraftSubTextProperty, value);
    }
}
