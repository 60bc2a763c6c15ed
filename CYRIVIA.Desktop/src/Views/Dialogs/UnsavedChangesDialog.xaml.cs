/*
 * Hosts the unsaved-changes prompt. The list constructor gives its view model this window and the
 * change list, and the caller reads the chosen SaveAction after the dialog closes.
 */
using System.Collections.Generic;
using System.Windows;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    /// <summary>
    /// UnsavedChangesDialog.xaml etkileşim mantığı
    /// </summary>
    public partial class UnsavedChangesDialog : Window
    {
        public UnsavedChangesDialog()
        {
            InitializeComponent();
        }

        public UnsavedChangesDialog(List<ChangeDetail> changes) : this()
        {
            DataContext = new UnsavedChangesDialogViewModel(this, changes);
        }

        /// <summary>
        /// Falls back to Cancel when no such view model is set, as with the parameterless
        /// constructor.
        /// </summary>
        public SaveAction SaveResult => (DataContext as UnsavedChangesDialogViewModel)?.SaveResult ?? SaveAction.Cancel;
    }
}
