/*
 * Drives the public holidays screen: data loads once through LoadDataCommand, and the edit modal
 * closes on Enter or on a click that lands on the overlay itself. Every close goes through
 * TryCloseModal, which runs CancelEditCommand directly only when HasUnsavedChanges is false, and
 * otherwise lets UnsavedChangesDialog choose between saving, discarding and staying in edit mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Interaction logic for PublicHolidaysView.xaml
/// </summary>
public partial class PublicHolidaysView : UserControl
{
    public PublicHolidaysView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // IsDataInitialized guards the load, so showing the control again does not fetch the
        // holidays a second time.
        if (DataContext is PublicHolidaysViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is PublicHolidaysViewModel viewModel && viewModel.IsEditing)
            {
                TryCloseModal(viewModel);
                // Setting Handled stops this Enter press from reaching the focused control once
                // the close has been started.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Close modal when clicking on overlay (outside the modal card)
        if (e.Source == sender)
        {
            if (DataContext is PublicHolidaysViewModel viewModel)
            {
                TryCloseModal(viewModel);
            }
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Prevent clicks inside modal card from bubbling to overlay
        e.Handled = true;
    }

    private async void TryCloseModal(PublicHolidaysViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();

            // SaveResult values other than Save and Discard match no case, so the modal stays
            // open.
            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
                // Cancel: do nothing, stay in edit mode
            }
            return;
        }

        // Without unsaved changes, the modal closes with no prompt.
        viewModel.CancelEditCommand.Execute(null);
    }
}
