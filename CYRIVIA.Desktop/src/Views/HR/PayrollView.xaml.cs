/*
 * Shows the payroll screen, loads its view model's data once, and closes the edit modal on Enter
 * or an overlay click through CancelEditCommand. It also performs Excel exports for the view
 * model: the view model raises ExportToExcelRequested and this view answers by exporting
 * ExportGrid, a grid element that belongs to this view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Interaction logic for PayrollView.xaml
/// </summary>
public partial class PayrollView : UserControl
{
    public PayrollView()
    {
        InitializeComponent();
        // Subscribing on every DataContext change keeps the export handler attached to whichever
        // PayrollViewModel is current.
        DataContextChanged += OnExportDataContextChanged;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PayrollViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Cancel edit when Enter is pressed while editing
            if (DataContext is PayrollViewModel viewModel && viewModel.IsEditing)
            {
                viewModel.CancelEditCommand.Execute(null);
                // Marking the key handled only while editing leaves Enter free for other controls
                // the rest of the time.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Close modal when clicking on overlay (outside the modal card)
        if (DataContext is PayrollViewModel viewModel && viewModel.IsEditing)
        {
            viewModel.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Prevent clicks inside modal card from bubbling to overlay
        e.Handled = true;
    }

    private void OnExportDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous view model stops an export request raised by a replaced view
        // model from still exporting this view's grid.
        if (e.OldValue is PayrollViewModel oldViewModel)
        {
            oldViewModel.ExportToExcelRequested -= OnExportExcel;
        }

        if (e.NewValue is PayrollViewModel newViewModel)
        {
            newViewModel.ExportToExcelRequested += OnExportExcel;
        }
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(ExportGrid, "Bordro", "Bordro", null, null);
    }
}
