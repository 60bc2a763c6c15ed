/*
 * Code-behind for a modal editor bound to the BarcodePrefixesViewModel in DataContext. After a
 * one-time load, Escape while editing and a direct press on the overlay both call TryCloseModal,
 * which asks the view model whether anything changed and either cancels straight away or lets the
 * user save or discard through UnsavedChangesDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.MDM
{
    public partial class BarcodePrefixesView : UserControl
    {
        public BarcodePrefixesView()
        {
            InitializeComponent();
        }
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF may raise Loaded many times for one control, so the load runs only while
            // IsDataInitialized is still false.
            if (DataContext is BarcodePrefixesViewModel viewModel && !viewModel.IsDataInitialized)
            {
                await viewModel.LoadDataCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Escape while editing goes through the same unsaved-changes check as a click on the
        /// overlay.
        /// </summary>
        private async void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && DataContext is BarcodePrefixesViewModel viewModel && viewModel.IsEditing)
            {
                await TryCloseModal(viewModel);
                e.Handled = true;
            }
        }

        private async void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Comparing Source with sender filters out presses that started on the card or other
            // children of the overlay.
            if (e.Source == sender && DataContext is BarcodePrefixesViewModel viewModel)
                await TryCloseModal(viewModel);
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The card swallows its own press so the event does not continue up to ancestor
            // handlers.
            e.Handled = true;
        }

        private async Task TryCloseModal(BarcodePrefixesViewModel vm)
        {
            if (vm.HasUnsavedChanges())
            {
                var dialog = new UnsavedChangesDialog(vm.GetChangeDetails())
                {
                    Owner = Window.GetWindow(this)
                };
                // The dialog is modal, so execution resumes here only once it has closed and
                // SaveResult holds the user's choice.
                dialog.ShowDialog();

                switch (dialog.SaveResult)
                {
                    case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Save:
                        await vm.SaveCommand.ExecuteAsync(null);
                        break;
                    case CYRIVIA.Desktop.ViewModels.Base.SaveAction.Discard:
                        vm.CancelEditCommand.Execute(null);
                        break;
                    // Cancel: hicbir sey yapma, modal acik kalsin
                }
            }
            else
            {
                vm.CancelEditCommand.Execute(null);
            }
        }
    }
}
