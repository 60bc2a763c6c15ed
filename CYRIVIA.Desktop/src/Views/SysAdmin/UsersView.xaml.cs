/*
 * Code-behind for the users screen, plus a multi-value converter that turns a personnel id into a
 * display name. The view loads data on the first Loaded. It closes the edit modal on Escape or an
 * overlay click through TryCloseModal, which asks about unsaved changes before saving or
 * cancelling through the view model.
 */
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using CYRIVIA.Desktop.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.SysAdmin
{
    /// <summary>
    /// PersonelFullName multi-value converter — Id'den PersonelFullName'a döner
    /// </summary>
    public class PersonelLookupConverter : IMultiValueConverter
    {
        /// <summary>
        /// values[0] must be an int id and values[1] a Dictionary&lt;int, string&gt;. For example,
        /// 5 with a map holding 5 gives that name, and 7 missing from the map gives the placeholder
        /// text with 7 in it. A null id, fewer than two values or a lookup that is not a dictionary
        /// all give "—".
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2 &&
                values[1] is Dictionary<int, string> dict)
            {
                // Sadece PersonelId int verildiğinde çevir
                if (values[0] is int personelId)
                {
                    return dict.TryGetValue(personelId, out var name) ? name : $"? (öksüz bağ: {personelId})";
                }
                return "—"; // null veya beklenmedik tip
            }
            return "—";
        }

        /// <summary>
        /// ConvertBack throws, so any binding using this converter can only flow from source to
        /// target.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
    public partial class UsersView : UserControl
    {
        public UsersView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is UsersViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataCommand.ExecuteAsync(null);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is intercepted in the tunnelling phase so no control inside the modal also
            // handles it.
            if (e.Key == Key.Escape && DataContext is UsersViewModel vm && vm.IsEditing)
            {
                TryCloseModal(vm);
                e.Handled = true;
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Source equals sender only when the overlay itself, not an element inside it, was
            // clicked.
            if (e.Source == sender && DataContext is UsersViewModel vm)
                TryCloseModal(vm);
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private async void TryCloseModal(UsersViewModel viewModel)
        {
            if (viewModel.HasUnsavedChanges())
            {
                var dialog = new UnsavedChangesDialog(viewModel.GetChangeDetails())
                {
                    Owner = Window.GetWindow(this)
                };
                // ShowDialog blocks until the user chooses; Cancel leaves the modal open with its
                // edits.
                dialog.ShowDialog();

                switch (dialog.SaveResult)
                {
                    case SaveAction.Save:
                        await viewModel.SaveCommand.ExecuteAsync(null);
                        break;
                    case SaveAction.Discard:
                        viewModel.CancelEditCommand.Execute(null);
                        break;
                    case SaveAction.Cancel:
                        break;
                }
            }
            else
            {
                viewModel.CancelEditCommand.Execute(null);
            }
        }
    }
}
