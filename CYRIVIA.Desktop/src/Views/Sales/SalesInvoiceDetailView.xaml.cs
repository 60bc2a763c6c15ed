/*
 * Code-behind for the sales invoice detail control, which only loads its XAML.
 */
using System.Windows.Controls;
using CYRIVIA.Application.DTOs.Sales;
using System.Windows;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class SalesInvoiceDetailView : UserControl
{
    public SalesInvoiceDetailView()
    {
        InitializeComponent();
    }
}
