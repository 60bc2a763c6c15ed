/*
 * Hosts a text-entry dialog. The prompt, validation flags and result live in InputDialogViewModel,
 * which is given the window itself.
 */
using System.Windows;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class InputDialog : Window
    {
        public InputDialog()
        {
            InitializeComponent();
        }

        public InputDialog(string prompt, string title, string defaultValue = "", string placeholder = "", bool isRequired = true, bool isMultiline = false, bool isNumeric = false) : this()
        {
            DataContext = new InputDialogViewModel(this, prompt, title, defaultValue, placeholder, isRequired, isMultiline, isNumeric);
        }

        /// <summary>
        /// Null when the dialog is built with the parameterless constructor, since no view model is
        /// set then.
        /// </summary>
        public string? InputValue => (DataContext as InputDialogViewModel)?.Result;
    }
}
