/*
 * Code-behind for a share dialog window. It only initializes its markup and lets the user drag the
 * window by pressing the left button on its header.
 */
using System.Windows;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class QuotationShareDialog : Window
    {
        public QuotationShareDialog()
        {
            InitializeComponent();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is not down, so both the check and the
                // catch keep that from escaping the handler.
                try { DragMove(); } catch { }
            }
        }
    }
}
