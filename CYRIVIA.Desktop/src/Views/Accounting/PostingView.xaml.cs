/*
 * Code-behind with no logic beyond building the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class PostingView : UserControl
{
    public PostingView()
    {
        InitializeComponent();
    }
}
