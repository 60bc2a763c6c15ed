/*
 * Code-behind for the expense voucher list, whose only logic makes a right mouse press select the
 * grid row under the pointer.
 */
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class ExpenseVouchersListView : UserControl
    {
        public ExpenseVouchersListView()
        {
            InitializeComponent();
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                // Doing this on the tunneling preview press means selection changes before the
                // row's own mouse handling runs.
                row.IsSelected = true;
            }
        }
    }
}
