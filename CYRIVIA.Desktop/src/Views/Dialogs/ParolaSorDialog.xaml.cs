/*
 * Modal admin password prompt owned by the main window. Sor returns the typed password after OK
 * and null on any other close.
 */
using System.Windows;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    /// <summary>Yönetici parolası sorma diyaloğu. Mesaj neden parola istendiğini açıklar.</summary>
    public partial class ParolaSorDialog : Window
    {
        public ParolaSorDialog()
        {
            InitializeComponent();
        }

        /// <summary>Parolayı döner; iptalde null.</summary>
        public static string? Sor(string mesaj)
        {
            var w = new ParolaSorDialog { Owner = System.Windows.Application.Current.MainWindow };
            w.Mesaj.Text = mesaj;
            // Focus must be requested before ShowDialog, because ShowDialog blocks until the
            // window closes.
            w.Parola.Focus();
            return w.ShowDialog() == true ? w.Parola.Password : null;
        }

        private void Tamam_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
