using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Purchasing
{
    /// <summary>
    /// Mal Alım (Satınalma) Siparişi düzenleme ekranı.
    /// </summary>
    public partial class EditPurchaseOrderView : UserControl
    {
        /// <summary>
        /// The view has no code-behind logic beyond loading its XAML.
        /// </summary>
        public EditPurchaseOrderView()
        {
            InitializeComponent();
        }
    }
}
