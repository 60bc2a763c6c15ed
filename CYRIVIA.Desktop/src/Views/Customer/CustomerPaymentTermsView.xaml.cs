/*
 * Hosts one edit modal over CustomerPaymentTermsViewModel and loads data on Loaded unless the view
 * model is already initialized. Escape during an edit, or a click on the modal overlay, goes to
 * TryCloseModal. TryCloseModal cancels at once when HasUnsavedChanges is false. Otherwise it shows
 * an UnsavedChangesDialog listing the changes and runs SaveCommand or CancelEditCommand depending
 * on the user's choice. Clicks on the modal card are marked handled so they do not bubble further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Customer;
using CYRIVIA.Desktop.Views.Dialogs;

namespace CYRIVIA.Desktop.Views.Customer;

/// <summary>
/// Cari Ödeme Koşulları View
/// </summary>
public partial class CustomerPaymentTermsView : UserControl
{
    public CustomerPaymentTermsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Veri yenileme kontrolü
        // Eğer veriler daha önce yüklenmemişse yükle
        if (DataContext is CustomerPaymentTermsViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataAsync();
        }
    }

    /// <summary>
    /// ESC: Modal'ı kapat
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is CustomerPaymentTermsViewModel viewModel && viewModel.IsEditing)
            {
                // Handled is set even when the user chooses to stay in the dialog, so Escape never
                // passes on to other handlers while editing.
                TryCloseModal(viewModel);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Unlike the Escape path, no IsEditing check is made here; TryCloseModal relies on the
        // unsaved-change check instead.
        if (DataContext is CustomerPaymentTermsViewModel viewModel)
        {
            TryCloseModal(viewModel);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Modal'ı kapatmayı dener. Kaydedilmemiş değişiklik varsa onay sorar.
    /// </summary>
    private void TryCloseModal(CustomerPaymentTermsViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
            var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails());
            dialog.Owner = Window.GetWindow(this);
            // A result other than true from ShowDialog leaves the modal and its edits untouched.
            if (dialog.ShowDialog() == true)
            {
                switch (dialog.SaveResult)
                {
                    case ViewModels.Base.SaveAction.Save:
                        // Whether the modal closes after saving depends on SaveCommand; this
                        // method only triggers it.
                        viewModel.SaveCommand.Execute(null);
                        break;
                    case ViewModels.Base.SaveAction.Discard:
                        viewModel.CancelEditCommand.Execute(null);
                        break;
                    // Cancel -> hiçbir şey yapma
                }
            }
            // Dialog kapatılmadıysa hiçbir şey yapma
        }
        else
        {
            // Nothing has changed, so the edit is cancelled without asking.
            viewModel.CancelEditCommand.Execute(null);
        }
    }
}
