using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Views.Dialogs;
using System.Windows.Threading;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Interaction logic for EmployeesView.xaml
/// </summary>
public partial class EmployeesView : UserControl
{
    public EmployeesView()
    {
        InitializeComponent();
        // Subscribed here rather than in Loaded so the scroll request follows whichever view model
        // is assigned, including a replacement.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from old ViewModel
        if (e.OldValue is EmployeesViewModel oldViewModel)
        {
            // Detach from the previous view model so it no longer holds this view or scrolls a
            // grid it no longer backs.
            oldViewModel.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }

        // Subscribe to new ViewModel
        if (e.NewValue is EmployeesViewModel newViewModel)
        {
            newViewModel.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    /// <summary>
    /// Tarih değişikliği sonrası seçili satırı görünür alana kaydırır.
    /// </summary>
    private void SeciliSatiriGorunurYap()
    {
        // UI thread'inde çalıştır, Dispatcher.BeginInvoke ile veri yüklendikten sonra
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // This runs later, at Loaded priority, so the view may have been unloaded or the
            // selection cleared in the meantime.
            if (!IsLoaded || AnaGrid.SelectedItem == null)
            {
                return;
            }

            AnaGrid.ScrollIntoView(AnaGrid.SelectedItem);
        }));
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The consume call always runs before the condition, so its result is always taken. Moved
        // into the ||, it would be skipped whenever the data is not yet initialized.
        if (DataContext is EmployeesViewModel viewModel)
        {
            // Devam eden önbellek işlemi geri dönüş tazelemesi mi?
            bool geriDonusTazelemesi = viewModel.GeriDonusTazelemesiniTuket();

            // Veri henüz yüklenmemişse VEYA geri dönüş tazelemesi değilse yükle
            if (!viewModel.IsDataInitialized || !geriDonusTazelemesi)
            {
                await viewModel.LoadDataAsync();
            }

            // Kaydırmayı, UI düzeni tamamlandıktan sonra yapıyoruz
            SeciliSatiriGorunurYap();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is EmployeesViewModel viewModel && viewModel.IsEditing)
            {
                TryCloseModal(viewModel);
                // Enter is swallowed so the focused control does not also act on it. Any dialog
                // has already been shown by now, because ShowDialog is synchronous.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Close modal when clicking on overlay (outside the modal card)
        if (e.Source == sender)
        {
            if (DataContext is EmployeesViewModel viewModel)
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

    private async void TryCloseModal(EmployeesViewModel viewModel)
    {
        if (viewModel.HasUnsavedChanges())
        {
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
            // Returning here stops a Save or Cancel choice from falling through to the discard
            // below.
            return;
        }

        viewModel.CancelEditCommand.Execute(null);
    }

    private void DepartmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is EmployeesViewModel viewModel && viewModel.IsEditing)
        {
            viewModel.FilterPositionsByDepartment();
        }
    }
}
