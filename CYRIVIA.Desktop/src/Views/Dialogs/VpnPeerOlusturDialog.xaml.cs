/*
 * Asks for a new VPN client's name and description. Sor opens the dialog modally over the main
 * window and returns both values only when it ends with DialogResult true; otherwise it returns
 * null. While the user types, the name box is reduced to lowercase letters, digits and hyphens,
 * and Olustur_Click checks the trimmed name again before accepting it.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    public partial class VpnPeerOlusturDialog : Window
    {
        private static readonly Regex Gecersiz = new("[^a-z0-9-]", RegexOptions.Compiled);
        /// <summary>
        /// Set while the handler rewrites the text, because assigning Text raises TextChanged
        /// again.
        /// </summary>
        private bool _suzuluyor;

        public string Ad { get; private set; } = "";
        public string Aciklama { get; private set; } = "";

        public VpnPeerOlusturDialog()
        {
            InitializeComponent();
            AdKutusu.Focus();
        }

        /// <summary>Yeni istemci için ad+açıklama sorar. İptalde null döner.</summary>
        public static (string Ad, string Aciklama)? Sor()
        {
            var dlg = new VpnPeerOlusturDialog { Owner = System.Windows.Application.Current.MainWindow };
            return dlg.ShowDialog() == true ? (dlg.Ad, dlg.Aciklama) : null;
        }

        private void AdKutusu_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suzuluyor) return;
            var metin = AdKutusu.Text ?? "";
            var temiz = Gecersiz.Replace(metin.ToLowerInvariant(), "");
            if (temiz == metin) return;

            _suzuluyor = true;
            // The caret moves back by the number of removed characters. For example, typing '!'
            // after 'ab' gives 'ab!' with the caret at 3, which is cleaned to 'ab' with the caret
            // at 2. A pure case change removes nothing, so the caret stays where it was.
            var konum = Math.Max(0, AdKutusu.CaretIndex - (metin.Length - temiz.Length));
            AdKutusu.Text = temiz;
            AdKutusu.CaretIndex = Math.Min(konum, temiz.Length);
            _suzuluyor = false;
        }

        private void Olustur_Click(object sender, RoutedEventArgs e)
        {
            var ad = (AdKutusu.Text ?? "").Trim().ToLowerInvariant();
            if (ad.Length == 0 || Gecersiz.IsMatch(ad))
            {
                MessageBox.Show("Geçerli bir istemci adı girin (küçük harf, rakam ve tire — 1-32 karakter).",
                    "Geçersiz Ad", MessageBoxButton.OK, MessageBoxImage.Warning);
                AdKutusu.Focus();
                return;
            }
            Ad = ad;
            Aciklama = (AciklamaKutusu.Text ?? "").Trim();
            DialogResult = true;
        }
    }
}
