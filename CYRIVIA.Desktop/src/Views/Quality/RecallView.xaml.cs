using System.Windows;
using System.Windows.Controls;
namespace CYRIVIA.Desktop.Views.Quality;
/// <summary>
/// Recall View - UserControl code-behind.
/// </summary>
public partial class RecallView : UserControl
{
    /// <summary>
    /// There is no logic in the code-behind; behaviour comes from the XAML and DataContext.
    /// </summary>
    public RecallView()
    {
        InitializeComponent();
    }
}
