/*
 * Shows a message window. Its text, title and message type are handled by MessageDialogViewModel,
 * which is given the window itself.
 */
using System.Windows;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class MessageDialog : Window
    {
        public MessageDialog()
        {
            InitializeComponent();
        }

        public MessageDialog(string message, string title, MessageType messageType) : this()
        {
            DataContext = new MessageDialogViewModel(this, message, title, messageType);
        }
    }
}
