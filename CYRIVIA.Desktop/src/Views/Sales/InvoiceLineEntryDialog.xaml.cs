/*
 * Runs the invoice line entry dialog window. After the first render it focuses the case box if
 * that box or its direct parent is visible, otherwise the quantity box. The window closes with the
 * view model's WasSuccessful when IsDialogOpen turns false, and it focuses the enabled confirm
 * button when the view model asks. Enter moves through case, quantity and warehouse and starts
 * automatic lot allocation. Per-lot allocation edits are capped by the view model before it
 * recalculates.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales
{
    public partial class InvoiceLineEntryDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Raised while code writes a capped value back into a NumericUpDown, so the ValueChanged
        /// event that write raises is ignored.
        /// </summary>
        private bool _isAdjusting;

        public InvoiceLineEntryDialog()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            ContentRendered += OnContentRendered;
            PreviewKeyDown += OnDialogPreviewKeyDown;
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            // Deferred to Input priority so the controls are rendered and able to take focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
            {
                if (KoliNumericUpDown.Visibility == Visibility.Visible ||
                    (KoliNumericUpDown.Parent is FrameworkElement p &&
                    p.Visibility == Visibility.Visible))
                {
                    KoliNumericUpDown.Focus();
                    return;
                }
                AdetNumericUpDown.Focus();
            }));
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is InvoiceLineEntryDialogViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
                oldVm.RequestFocusConfirm -= OnRequestFocusConfirm;
            }

            if (e.NewValue is InvoiceLineEntryDialogViewModel newVm)
            {
                newVm.PropertyChanged += OnViewModelPropertyChanged;
                newVm.RequestFocusConfirm += OnRequestFocusConfirm;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InvoiceLineEntryDialogViewModel.IsDialogOpen))
            {
                if (DataContext is InvoiceLineEntryDialogViewModel vm && !vm.IsDialogOpen)
                {
                    // Setting DialogResult closes a window opened with ShowDialog, and the caller
                    // receives the view model's result.
                    DialogResult = vm.WasSuccessful;
                }
            }
        }

        private void OnRequestFocusConfirm()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
            {
                if (ConfirmButton.IsEnabled)
                {
                    ConfirmButton.Focus();
                }
            }));
        }

        /// <summary>Koli → Adet → Depo zincirinde Enter ile ilerleme. Enter, IsDefault
        /// olan onay düğmesine ulaşıp diyaloğu erkenden kapatmaz. Adet'ten Depo'ya
        /// geçerken ve Depo'da (liste kapalıyken) Enter'a basıldığında otomatik lot
        /// dağıtımı denenir.</summary>
        private void OnDialogPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (Keyboard.FocusedElement is not DependencyObject focused) return;

            // Focus usually sits on an inner part of the NumericUpDown, so the check walks up the
            // visual tree instead of comparing directly.
            if (IsDescendantOf(focused, KoliNumericUpDown))
            {
                e.Handled = true;
                AdetNumericUpDown.Focus();
                return;
            }
            if (IsDescendantOf(focused, AdetNumericUpDown))
            {
                e.Handled = true;
                WarehouseComboBox.Focus();
                // Allocation is started but not awaited, so focus moves to the warehouse box
                // without waiting for it.
                if (DataContext is InvoiceLineEntryDialogViewModel vmKey) vmKey.TryAutoAllocateAsync();
                return;
            }
            if (IsDescendantOf(focused, WarehouseComboBox) && !WarehouseComboBox.IsDropDownOpen)
            {
                e.Handled = true;
                if (DataContext is InvoiceLineEntryDialogViewModel vmKey) vmKey.TryAutoAllocateAsync();
                return;
            }
        }

        private static bool IsDescendantOf(DependencyObject element, DependencyObject parent)
        {
            // The element itself counts as a match. The walk ends at the root, where GetParent
            // returns null.
            for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
                if (ReferenceEquals(current, parent)) return true;
            return false;
        }

        private void OnAllocationValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            if (_isAdjusting) return;

            if (DataContext is InvoiceLineEntryDialogViewModel vm &&
                sender is MahApps.Metro.Controls.NumericUpDown numericUpDown &&
                numericUpDown.DataContext is CYRIVIA.Application.DTOs.Sales.LotAllocationDto dto)
            {
                // The capped value is written to both the DTO and the control only when it
                // differs, which keeps the two in step.
                decimal cappedValue = vm.GetCappedAllocation(dto);
                if (dto.QuantityToAllocate != cappedValue)
                {
                    _isAdjusting = true;
                    dto.QuantityToAllocate = cappedValue;
                    numericUpDown.Value = (double)cappedValue;
                    _isAdjusting = false;
                }

                // Recalculation runs after every change that is not the guard's own write-back,
                // whether or not a cap was applied.
                vm.RecalculateFromUiCommand.Execute(null);
            }
        }
    }
}
