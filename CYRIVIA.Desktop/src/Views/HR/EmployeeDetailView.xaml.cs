using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Personel Detay View
/// </summary>
public partial class EmployeeDetailView : UserControl
{
    public EmployeeDetailView()
    {
        // There is no code-behind logic. All behaviour comes from the XAML and its DataContext.
        InitializeComponent();
    }
}
