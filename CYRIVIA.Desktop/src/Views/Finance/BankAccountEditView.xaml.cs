/*
 * Code-behind for the bank account edit control, which only loads its markup.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class BankAccountEditView : UserControl
    {
        public BankAccountEditView()
        {
            InitializeComponent();
        }
    }
}
