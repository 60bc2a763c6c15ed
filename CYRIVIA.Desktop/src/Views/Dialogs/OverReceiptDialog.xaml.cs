/*
 * Asks the operator how to handle a received item that matches no order. Each button stores its
 * choice in Secim and sets DialogResult, which closes the modal window. Sor turns that outcome
 * into a nullable result.
 */
using System.Linq;
using System.Windows;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    /// <summary>
    /// Bilinmeyen (sipariş eşleşmeyen) mal hizmet kalemi için operatör kararı.
    /// Secim yalnız DialogResult true iken geçerlidir.
    /// </summary>
    public partial class OverReceiptDialog : Window
    {
        public OverReceiptAction Secim { get; private set; }

        public OverReceiptDialog()
        {
            InitializeComponent();
        }

        public OverReceiptDialog(string detay) : this()
        {
            DetayMetni.Text = detay;
        }

        private void YeniSiparis_Click(object sender, RoutedEventArgs e)
        {
            Secim = OverReceiptAction.YeniSiparis;
            DialogResult = true;
        }

        private void Siparissiz_Click(object sender, RoutedEventArgs e)
        {
            Secim = OverReceiptAction.Siparissiz;
            DialogResult = true;
        }

        /// <summary>Karar verilmezse (pencere X ile kapatılırsa) null döner.</summary>
        public static OverReceiptAction? Sor(string detay)
        {
            var w = new OverReceiptDialog(detay)
            {
                Owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
                        ?? System.Windows.Application.Current?.MainWindow
            };
            // Also returns null when Secim was left at Secilmedi.
            return w.ShowDialog() == true && w.Secim != OverReceiptAction.Secilmedi ? w.Secim : null;
        }
    }
}
