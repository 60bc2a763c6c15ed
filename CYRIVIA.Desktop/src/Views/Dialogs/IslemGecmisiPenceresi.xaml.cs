/*
 * Opens a modal list of up to 500 audit log entries for one record, newest first. Goster sets the
 * owner and title before showing the window. It queries the database only after the window has
 * loaded, so the window appears before the data arrives.
 */
using System;
using System.Linq;
using System.Windows;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Views.Dialogs
{
    /// <summary>
    /// Bir kaydın (sipariş / fiş / fatura / teklif / sevkiyat) işlem geçmişi —
    /// AuditLog kayıtları.
    /// </summary>
    public partial class IslemGecmisiPenceresi : Window
    {
        public IslemGecmisiPenceresi()
        {
            InitializeComponent();
        }

        public static void Goster(IDbContextFactory<CyriviaDbContext> fabrika,
            string entityAdi, int? entityId, string? belgeNo, string baslik)
        {
            var pencere = new IslemGecmisiPenceresi { Owner = System.Windows.Application.Current.MainWindow };
            pencere.BaslikMetni.Text = baslik;
            pencere.Loaded += async (_, _) =>
            {
                try
                {
                    await using var ctx = await fabrika.CreateDbContextAsync();
                    // && binds tighter than ||, so a row matches on entity name plus id together,
                    // or on document number alone when belgeNo is not null.
                    var q = ctx.Set<AuditLog>().AsNoTracking()
                        .Where(a => a.EntityName == entityAdi && a.EntityId == entityId ||
                                    (belgeNo != null && a.DocumentNo == belgeNo));
                    pencere.Liste.ItemsSource = await q
                        .OrderByDescending(a => a.ActionDate)
                        .Take(500)
                        .ToListAsync();
                }
                catch (Exception ex)
                {
                    // On failure the list stays empty and the window remains open.
                    MessageBox.Show("Geçmiş yüklenemedi: " + ex.Message, "İşlem Geçmişi", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            pencere.ShowDialog();
        }
    }
}
