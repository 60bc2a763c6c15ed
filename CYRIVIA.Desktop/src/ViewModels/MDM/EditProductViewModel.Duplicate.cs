using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CYRIVIA.Application.Common;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using System.Windows.Threading;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Ürün Kartı — Mutable düzenleme ViewModel'i.
/// Ürün Kodu, Adı, Grup, Tip, Birim, GTIN, Aktif düzenlenebilir.
/// Değişiklikler anlık görüntü (snapshot) ile izlenir.
/// </summary>
public partial class EditProductViewModel : PageViewModel
{
    /// <summary>
    /// Ürünü kopyala modu: mevcut ürünün tüm alanlarını (Barkod, GTIN, Koli GTIN, Eski Kod hariç)
    /// ve birim tanımlarını yeni bir kayıt açılacak şekilde doldurur.
    /// Kaydedilen ürün, kaynak ürünün Ana kartının altında ALTERNATİF KOD olarak bağlanır.
    /// </summary>
    public async Task InitForDuplicateAsync(int productId)
    {
        // EditingProductId 0 with IsNewRecord makes save create a new product rather than
        // overwrite the source.
        IsNewRecord = true;
        EditingProductId = 0;
        IsDuplicateMode = true;
        _duplicateSourceId = productId;

        // Lookups load before the product so its group, type and unit selections can resolve.
        await LoadLookupsAsync();
        await ExecuteLoadAsync(productId);

        // Kimlik alanlarını sıfırla
        ProductCode = ProductCode + "_KOPYA";
        ProductName = ProductName + " (Kopya)";
        Gtin = null;
        CaseGTIN = null;
        LegacyCode = null;

        foreach (var pkg in PackageDefinitions)
        {
            // Id 0 with a fresh negative TempId makes each unit row an insert on save instead of
            // an update of the source product's rows.
            pkg.Id = 0;
            pkg.TempId = _tempPackageRowId--;
            pkg.Barcode = null;
            pkg.ResultProductId = null;
            pkg.ResultProductDisplay = null;
            pkg.ResultLinkType = CYRIVIA.Domain.Entities.MDM.ResultLinkType.Yok;
        }
        // The loaded rows now belong to the new record, so no deletions may be applied to the
        // source product.
        _deletedPackageDefinitionIds.Clear();

        // Master / Alternatif kod bağlantısı — bulunduğumuz stok kartının bir alternatif kodu
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        string? masterDisplay = null;

        // Alt-Alt zincirleme yasağı — hedef Alternatif ise Ana kart'ın ID'sini al
        var info = await ctx.Products
            .AsNoTracking()
            .Where(p => p.Id == productId)
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId })
            .FirstOrDefaultAsync();
        if (info != null)
        {
            // An alternative is always attached to a main card, never to another alternative: if
            // the source is itself an alternative its MasterProductId is used, otherwise the
            // source becomes the main card.
            _duplicateMasterId = info.MasterProductId ?? info.Id;

            if (_duplicateMasterId == info.Id)
            {
                masterDisplay = $"{info.ProductCode} - {info.ProductName}";
            }
            else
            {
                var m = await ctx.Products
                    .AsNoTracking()
                    .Where(p => p.Id == _duplicateMasterId.Value)
                    .Select(p => p.ProductCode + " - " + p.ProductName)
                    .FirstOrDefaultAsync();
                masterDisplay = m;
            }
            LinkAsAlternative        = true;
            MasterProductId          = _duplicateMasterId;
            MasterProductDisplay     = masterDisplay;
            DuplicateSourceDisplay   = $"{info.ProductCode} - {info.ProductName}";

            // Daima yeni bir alternatif kod üret (kaynak kartın kodu kopyalanmaz)
            if (_serviceProvider.GetService(typeof(IEDocumentImportService))
                is IEDocumentImportService importSvc)
            {
                try
                {
                    // Replaces the "_KOPYA" code set earlier; on an empty result or any exception
                    // the "_KOPYA" code stays, so a code is always present.
                    var nextCode = await importSvc.NextAlternativeCodeAsync(_duplicateMasterId.Value);
                    if (!string.IsNullOrWhiteSpace(nextCode)) ProductCode = nextCode;
                }
                catch { /* fallback zaten placeholder ile atandı */ }
            }
        }

        PageTitle = "Ürün Kopyala";
        Title = "Ürün Kopyala";
        ClearError();
        // The snapshot is taken after all changes above, so the copied values count as unchanged
        // until the user edits them.
        _originalSnapshot = CreateSnapshot();
    }
}
