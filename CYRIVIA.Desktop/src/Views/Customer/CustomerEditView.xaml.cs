using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Customer;

/// <summary>
/// Müşteri Ekle/Düzenle Sayfası Code-Behind
/// </summary>
public partial class CustomerEditView : UserControl
{
    /// <summary>
    /// Only the XAML is initialized here; this page has no code-behind logic.
    /// </summary>
    public CustomerEditView()
    {
        InitializeComponent();
    }
}
