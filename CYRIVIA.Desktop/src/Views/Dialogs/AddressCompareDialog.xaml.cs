/*
 * Shows a modal list of address differences and reports whether the user pressed the update
 * button. Sor builds the dialog, picks an owner, sets the texts and the list, then blocks on
 * ShowDialog. Guncelle_Click sets DialogResult to true, which closes the window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.Views.Dialogs;

public partial class AddressCompareDialog : Window
{
    public AddressCompareDialog()
    {
        InitializeComponent();
    }

    private void Guncelle_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    /// <summary>Aktif girişten gelen UBL'i mevcut kayıtlı adresle karşılaştırır, farkları gösterir.
    /// Kullanıcı farklı gönderme adresi kullanmak istiyorsa onaylar.</summary>
    public static bool Sor(string hedefAdi, string aciklama,
        IEnumerable<UblAddressComparer.AddressDiff> farklar,
        bool kayitliAdresYok = false)
    {
        // Owner is the application's active window, or else MainWindow. With no current
        // Application it stays null.
        var d = new AddressCompareDialog
        {
            Owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow
        };
        if (kayitliAdresYok)
        {
            d.BaslikMetni.Text = "Kayıtlı Adres Yok";
            d.GuncelleMetni.Text = "UBL Adresini Kaydet";
        }
        // A blank description leaves only the target name. Otherwise the subtitle reads "name —
        // description".
        d.AltBaslikMetni.Text = string.IsNullOrWhiteSpace(aciklama)
            ? hedefAdi
            : $"{hedefAdi} — {aciklama}";
        // ToList binds a fixed snapshot of the sequence. A null farklar throws here.
        d.FarkListesi.ItemsSource = farklar.ToList();
        // ShowDialog returns null or false when the window is closed any other way, and both
        // become false.
        return d.ShowDialog() == true;
    }
}
