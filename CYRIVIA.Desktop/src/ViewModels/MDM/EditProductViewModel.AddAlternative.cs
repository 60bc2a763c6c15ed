using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Services;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class EditProductViewModel : PageViewModel
{
    /// <summary>
    /// Ürüne alternatif ekler. SADECE taslağa yazar — DB'ye yazma YOK; ekle/sil sadece
    /// "Kaydet"te uygulanır.
    /// </summary>
    [RelayCommand]
    private async Task AddAlternativeAsync()
    {
        // Sadece ana (master) kayıt üzerinden alt bağlantı eklenir.
        if (!CanManageChildren)
        {
            SetError("Bu kart başka bir ürünün yerine kullanılıyor — altına ürün eklenemez. " +
                     "Önce «Bağı Kaldır» deyin ya da grup ana kaydını düzenleyin.");
            return;
        }

        try
        {
            var picker = new ProductPickerDialogViewModel(_contextFactory);
            await picker.InitializeAsync(null, allowMultiSelect: false);

            var dialog = new ProductPickerDialog
            {
                DataContext = picker,
                Owner = System.Windows.Application.Current?.MainWindow
            };

            // Cancel, an unsuccessful pick or an empty selection all leave the draft untouched.
            if (dialog.ShowDialog() != true || !picker.WasSuccessful || picker.PickedProducts.Count == 0)
                return;

            var picked = picker.PickedProducts[0];

            // Linking a product to itself would make it its own master.
            if (picked.ProductId == EditingProductId)
            {
                SetError("Ürün kendisine bağlanamaz.");
                return;
            }

            // Zaten altında (taslak olarak bile) eklenmişse atla — aynı kayda çift işaretleme yapma.
            if (AlternativeSiblings.Any(s => s.ProductId == picked.ProductId))
                return;

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var sel = await ctx.Products.AsNoTracking()
                .Where(p => p.Id == picked.ProductId)
                .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId, p.IsActive })
                .FirstOrDefaultAsync();

            // The picked product may have been deleted since the picker loaded; it is dropped
            // without an error.
            if (sel == null)
                return;

            // Seçilen kayıt zaten başka bir master grubunda mı?
            if (sel.MasterProductId.HasValue && sel.MasterProductId.Value != EditingProductId)
            {
                // If the master row is missing, selMasterCode is null and the message shows an
                // empty name rather than failing.
                var selMasterCode = await ctx.Products.AsNoTracking()
                    .Where(p => p.Id == sel.MasterProductId.Value)
                    .Select(p => p.ProductCode + " - " + p.ProductName)
                    .FirstOrDefaultAsync();

                SetError($"«{sel.ProductCode}» zaten «{selMasterCode}» grubunda. Önce oradan çıkarın.");
                return;
            }

            // Seçilen kayıt şu an BİR BAŞKA grubun ANA kaydı mı (o grubun master'ı)? Onu kendi
            // grubumuza almak demek kendi grubunu dağıtmak olur — bunu yaptırma; önce o grubu çözsün.
            var selIsMasterOfGroup = await ctx.Products.AnyAsync(p => p.MasterProductId == sel.Id);
            // Any product whose MasterProductId points at the picked one makes it a group master;
            // adding it under this card would leave its own children pointing at a non-master.
            if (selIsMasterOfGroup)
            {
                SetError($"«{sel.ProductCode}» kendi grubunun ana kaydı — önce o grubu çözün.");
                return;
            }

            // Bu kayıt tam bu oturumda silinmiş bir bağ ise — sadece silme
            // taslağını geri al, yeniden ekleme gerekmesin.
            if (_pendingChildUnlinks.Remove(sel.Id))
            {
                var pendingRemovalRow = AlternativeSiblings.FirstOrDefault(s => s.ProductId == sel.Id);
                if (pendingRemovalRow != null)
                {
                    pendingRemovalRow.IsPendingRemoval = false;
                    return;
                }
            }

            // Hiçbir taslak yazma — sadece kart listesine/taslak kümeye ekle; Kaydet'te toplu uygulanır.
            _pendingChildLinks.Add(sel.Id);
            // Only when no row exists for a cancelled unlink does the code fall through; the ID
            // has left the unlink set and now goes into the link set, so Save treats it as a new
            // add.
            AlternativeSiblings.Add(new AlternativeSiblingRow
            {
                ProductId = sel.Id,
                ProductCode = sel.ProductCode,
                ProductName = sel.ProductName,
                IsActive = sel.IsActive,
                IsPendingAdd = true,
                CanRemove = true
            });
            ClearError();
        }
        catch (Exception ex)
        {
            // Any failure in the dialog or the queries is shown as an error; the draft sets and
            // the list stay as they were before the failing step.
            SetError($"Ürün eklenirken hata: {ex.Message}");
        }
    }

    /// <summary>Verilen ürünün kodunu, adını ve aktiflik durumunu okuyup taslak bir satır
    /// üretir; sadece UI'daki kart görünümü için — DB'ye yazma yapmaz.</summary>
    private static async Task<AlternativeSiblingRow> CreatePendingSiblingRowAsync(int productId, CyriviaDbContext ctx, bool capaGorunumu)
    {
        // A missing product still yields a row, with the ID as its code, an empty name and
        // IsActive true.
        var p = await ctx.Products.AsNoTracking()
            .Where(x => x.Id == productId)
            .Select(x => new { x.ProductCode, x.ProductName, x.IsActive })
            .FirstOrDefaultAsync();

        return new AlternativeSiblingRow
        {
            ProductId = productId,
            ProductCode = p?.ProductCode ?? productId.ToString(),
            ProductName = p?.ProductName ?? string.Empty,
            IsActive = p?.IsActive ?? true,
            IsPendingAdd = true,
            CanRemove = capaGorunumu
        };
    }
}
