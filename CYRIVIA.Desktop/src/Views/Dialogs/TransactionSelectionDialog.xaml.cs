/*
 * Window for picking from a list of chain items. The second constructor binds it to a view model
 * that receives the window itself, the items and a line number.
 */
using System.Collections.Generic;
using System.Windows;
using CYRIVIA.Desktop.ViewModels.Dialogs;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class TransactionSelectionDialog : Window
    {
        public TransactionSelectionDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() runs InitializeComponent before DataContext is assigned.
        /// </summary>
        public TransactionSelectionDialog(List<ChainItem> items, string lineNumber) : this()
        {
            DataContext = new TransactionSelectionDialogViewModel(this, items, lineNumber);
        }
    }
}
