/*
 * Runs the shift definitions screen: data loads once, and the edit modal closes on Enter or on a
 * direct overlay click, with a prompt when there are unsaved changes. Leaving a time field
 * recalculates working hours. TryCloseModal either closes straight away or asks
 * UnsavedChangesDialog, whose answer leads to saving, to discarding through CancelEditCommand, or
 * to no action.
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
/// Interaction logic for ShiftDefinitionsView.xaml
/// </summary>
public partial class ShiftDefinitionsView : UserControl
{
    public ShiftDefinitionsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ShiftDefinitionsViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataAsync();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is ShiftDefinitionsViewModel viewModel && viewModel.IsEditing)
            {
                TryCloseModal(viewModel);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // e.Source equals sender only when the click hit the overlay itself and not an element
        // inside it, so clicks within the card never start a close.
        if (e.Source == sender)
        {
            if (DataContext is ShiftDefinitionsViewModel viewModel)
            {
                TryCloseModal(viewModel);
            }
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private async void TryCloseModal(ShiftDefinitionsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();

            // Any answer other than Save or Discard, such as Cancel, matches no case and leaves
            // edit mode as it is.
            switch (dialog.SaveResult)
            {
                case SaveAction.Save:
                    await viewModel.SaveCommand.ExecuteAsync(null);
                    break;
                case SaveAction.Discard:
                    viewModel.CancelEditCommand.Execute(null);
                    break;
            }
            return;
        }

        viewModel.CancelEditCommand.Execute(null);
    }

    private void TimeTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ShiftDefinitionsViewModel viewModel)
        {
            // The recalculation runs every time a time box loses focus, whether or not IsEditing
            // is true or the text changed.
            viewModel.CalculateWorkingHoursCommand.Execute(null);
        }
    }
}
