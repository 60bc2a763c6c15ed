/*
 * Closes the modal quantity dialog from its view model. Whenever the DataContext changes, the
 * window moves its PropertyChanged handler from the old view model to the new one. When
 * IsDialogOpen turns false, it sets DialogResult to WasSuccessful, which ends ShowDialog.
 */
using System.ComponentModel;
using System.Windows;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    /// <summary>
    /// UnitQuantityDialog.xaml etkileşim mantığı
    /// </summary>
    public partial class UnitQuantityDialog : MahApps.Metro.Controls.MetroWindow
    {
        public UnitQuantityDialog()
        {
            InitializeComponent();

            // DataContext değiştiğinde IsDialogOpen değişikliğini dinle
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing the old view model stops a replaced one from still closing this
            // window.
            if (e.OldValue is UnitQuantityDialogViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            }

            if (e.NewValue is UnitQuantityDialogViewModel newVm)
            {
                newVm.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // IsDialogOpen false olduğunda dialog'u kapat
            if (e.PropertyName == nameof(UnitQuantityDialogViewModel.IsDialogOpen))
            {
                if (DataContext is UnitQuantityDialogViewModel vm && !vm.IsDialogOpen)
                {
                    // Setting DialogResult closes the window, and WPF allows this only on a window
                    // shown with ShowDialog.
                    DialogResult = vm.WasSuccessful;
                }
            }
        }
    }
}
