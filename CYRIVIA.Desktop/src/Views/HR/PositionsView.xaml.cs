/*
 * Shows the positions screen, loads its data once, and closes the edit modal on Enter or on an
 * overlay click. Every close goes through TryCloseModal, which asks the user through
 * UnsavedChangesDialog when the view model reports unsaved changes, then saves, cancels editing or
 * leaves the modal open according to the answer.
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
/// Interaction logic for PositionsView.xaml
/// </summary>
public partial class PositionsView : UserControl
{
    public PositionsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PositionsViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataAsync();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is PositionsViewModel viewModel && viewModel.IsEditing)
            {
                TryCloseModal(viewModel);
                // TryCloseModal is not awaited, so Enter is marked handled as soon as that method
                // finishes or reaches its first await, and the key does not go on to the focused
                // control.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Close modal when clicking on overlay (outside the modal card)
        if (e.Source == sender)
        {
            if (DataContext is PositionsViewModel viewModel)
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

    private async void TryCloseModal(PositionsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            // Window.GetWindow(this) makes the window that contains this control the dialog's
            // owner, and ShowDialog blocks until the user answers.
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();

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
            // Returning here keeps the Save and Discard paths from also running the
            // CancelEditCommand below.
            return;
        }

        viewModel.CancelEditCommand.Execute(null);
    }
}
