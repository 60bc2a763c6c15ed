/*
 * Code-behind for the delivery note detail screen. It only loads its XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Sales;

/// <summary>
/// İrsaliye detay ekranı.
/// </summary>
public partial class DeliveryNoteDetailView : UserControl
{
    public DeliveryNoteDetailView()
    {
        InitializeComponent();
    }
}
