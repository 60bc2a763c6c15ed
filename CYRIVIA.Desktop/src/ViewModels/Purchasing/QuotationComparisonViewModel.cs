/*
 * Builds a side-by-side comparison of the quotations received for one purchase requisition, and
 * lets the user pick one of them. Loading reads the requisition's live lines and up to six
 * submitted quotations, then fills two collections in the same quotation order: Sutunlar holds one
 * column per quotation, and each row in Satirlar holds one cell per quotation at the matching
 * index. The lowest unit price and the earliest delivery are flagged. Selecting asks for a
 * required reason, then in one transaction marks the chosen quotation Selected, rejects its
 * siblings, creates a supplier when the quotation has none, copies prices to the requisition lines
 * and commits. Order conversion and the requester notification run after the commit, and the view
 * then reloads. RequisitionId must be set before loading, which InitializeForRequisitionAsync
 * does.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Desktop.Views.Dialogs;
using System.Windows;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using QuotationStatus = CYRIVIA.Domain.Entities.Purchasing.QuotationStatus;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Teklif karşılaştırma + SEÇME ekranı. Sütunlar = teklifler (firma,
/// tutar, teslim, durum); satırlar = talep kalemleri × teklif birim fiyatları
/// (en düşük yeşil). "Seç" → seçili teklif Selected, diğerleri Rejected.
/// </summary>
public partial class QuotationComparisonViewModel : PageViewModel
{
    /// <summary>
    /// Every operation opens its own short-lived context from this factory, so loading and
    /// selecting never share tracked entities.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAuthService _authService;
    private readonly IRequisitionOrderConversionService _conversionService;

    /// <summary>
    /// Both load queries filter on this key; if it is zero or matches no requisition, loading stops
    /// with a "not found" error.
    /// </summary>
    [ObservableProperty] private int _requisitionId;
    [ObservableProperty] private string _requisitionNo = "";
    [ObservableProperty] private string _requisitionPurpose;

    /// <summary>
    /// Column i here corresponds to cell i in every row's Hucreler, because both are built from the
    /// same ordered quotation list.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TeklifSutunu> _sutunlar = new();
    [ObservableProperty] private ObservableCollection<MatrisSatiri> _satirlar = new();

    /// <summary>Seçim için seçili sütun (Teklif Seç butonu buradan okur).</summary>
    [ObservableProperty] private TeklifSutunu? _selectedSutun;

    [ObservableProperty] private string? _successMessage;

    public override string RequiredPermissionCode => "PURCH.QUOTATIONS.VIEW";

    /// <summary>
    /// This computed value does not raise change notifications by itself, so LoadDataAsync raises
    /// them by hand after replacing the collections.
    /// </summary>
    public bool IsEmpty => Sutunlar.Count == 0;

    public QuotationComparisonViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IAuthService authService,
        IRequisitionOrderConversionService conversionService)
        : base("Teklif Karşılaştırma", "Teklifleri karşılaştır ve seç", "Scale")
    {
        _contextFactory = contextFactory;
        _authService = authService;
        _conversionService = conversionService;
    }

    /// <summary>
    /// The id is assigned first because LoadDataAsync reads the RequisitionId property rather than
    /// taking a parameter.
    /// </summary>
    public async Task InitializeForRequisitionAsync(int requisitionId)
    {
        RequisitionId = requisitionId;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            // The finally block resets IsLoading, including after the early return for a missing
            // requisition.
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();

            // The row loop below filters out deleted lines and sorts by LineNumber again, so row
            // order does not depend on how these includes shape Details.
            var request = await context.PurchaseRequisitions.AsNoTracking()
                .Include(r => r.Details.Where(d => !d.IsDeleted).OrderBy(d => d.LineNumber))
                    .ThenInclude(d => d.Product)
                .Include(r => r.Details).ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(r => r.Id == RequisitionId);

            if (request is null)
            {
                SetError("Talep bulunamadı!");
                return;
            }

            RequisitionNo = request.RequisitionNumber;
            RequisitionPurpose = request.Purpose;

            // Draft and Cancelled quotations are hidden, but Selected and Rejected ones stay
            // visible so a past decision remains on screen. Take(6) keeps only the six lowest Ids.
            var teklifler = await context.PurchaseQuotations.AsNoTracking()
                .Include(q => q.Supplier).Include(q => q.Items)
                .Where(q => q.RequisitionId == RequisitionId
                            && !q.IsDeleted
                            && q.Status != QuotationStatus.Draft
                            && q.Status != QuotationStatus.Cancelled)
                .OrderBy(q => q.Id).Take(6)
                .ToListAsync();

            // En erken teslim rengi için en küçük değer
            var enKisa = teklifler.Where(q => q.DeliveryDays.HasValue)
                                  .Min(q => q.DeliveryDays);

            // enKisa is null when no quotation has DeliveryDays. A column is flagged only if it
            // has a value equal to the minimum and there are at least two quotations, and ties
            // flag every match. For example, with 10, 7, 7 and null, both 7-day columns are
            // flagged, while a lone quotation is never flagged.
            Sutunlar = new ObservableCollection<TeklifSutunu>(teklifler.Select(q => new TeklifSutunu
            {
                Teklif = q,
                DurumMetni = DurumMetniAl(q.Status),
                EnKisaTeslim = q.DeliveryDays.HasValue && q.DeliveryDays == enKisa && teklifler.Count > 1
            }));

            // Cells are appended in the order of teklifler, which keeps them aligned with
            // Sutunlar.
            var satirlar = new ObservableCollection<MatrisSatiri>();
            foreach (var d in request.Details.Where(d => !d.IsDeleted).OrderBy(d => d.LineNumber))
            {
                var satir = new MatrisSatiri
                {
                    KalemAdi = d.DisplayName,
                    MiktarMetni = $"{d.RequestedQuantity:N0} {d.Unit?.UnitCode}"
                };
                foreach (var t in teklifler)
                {
                    // A quotation with no live item for this requisition line gets a cell with
                    // null price and total, which shows as empty; if several items match, the
                    // first one is used.
                    var item = t.Items.FirstOrDefault(i => i.RequisitionDetailId == d.Id && !i.IsDeleted);
                    satir.Hucreler.Add(new MatrisHucre
                    {
                        BirimFiyat = item?.UnitPrice,
                        SatirToplam = item?.LineTotal
                    });
                }

                // Only positive prices count. The minimum is highlighted only when at least two
                // quotations priced the line, and every cell equal to it is flagged. For example,
                // 12.5, 10, null and 10 flag both 10s, while a single priced cell flags nothing.
                var enDusuk = satir.Hucreler.Where(h => h.BirimFiyat is > 0)
                                            .Min(h => h.BirimFiyat);
                if (enDusuk.HasValue && satir.Hucreler.Count(h => h.BirimFiyat is > 0) > 1)
                    foreach (var h in satir.Hucreler.Where(h => h.BirimFiyat == enDusuk))
                        h.EnDusuk = true;
                satirlar.Add(satir);
            }
            // Assigning a fresh collection replaces the whole grid through a single property
            // change.
            Satirlar = satirlar;
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception ex)
        {
            SetError($"Karşılaştırma yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads the DescriptionAttribute of the enum field. It falls back to the enum's own text when
    /// the attribute is absent, or when GetField finds no field, as with an undefined numeric
    /// value.
    /// </summary>
    private static string DurumMetniAl(QuotationStatus s) =>
        typeof(QuotationStatus).GetField(s.ToString())
            ?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
            .Cast<System.ComponentModel.DescriptionAttribute>()
            .FirstOrDefault()?.Description ?? s.ToString();

    /// <summary>Seçilen teklif → Selected; diğerleri Rejected.</summary>
    [RelayCommand]
    private async Task SelectQuotationAsync(TeklifSutunu? sutun)
    {
        // A command parameter from a column's own button takes precedence over the grid's
        // SelectedSutun.
        var hedef = sutun ?? SelectedSutun;
        if (hedef is null)
        {
            SetError("Seçilecek teklifi tıklayın.");
            return;
        }

        // This checks the snapshot taken at load time; the row is read again from the database
        // below before anything changes.
        if (hedef.Teklif.Status == QuotationStatus.Selected)
        {
            SetError("Bu teklif zaten seçili.");
            return;
        }

        // Seçim gerekçesi — türlendirilmiş alan (SelectionReason), zorunlu.
        var gerekceDlg = new InputDialog(
            $"{hedef.Firma} — {hedef.Teklif.QuotationNumber} ({hedef.Teklif.GrandTotal:N2}) seçilecek.\n" +
            "Seçim gerekçesi (zorunlu):",
            "Teklifi Seç", "", "", isRequired: true);
        // Cancelling returns silently; an error appears only when the dialog was confirmed with a
        // blank reason.
        if (gerekceDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(gerekceDlg.InputValue))
        {
            if (gerekceDlg.DialogResult == true)
                SetError("Seçim gerekçesi zorunludur.");
            return;
        }
        var gerekce = gerekceDlg.InputValue.Trim();

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Supplier creation, status changes, price copying and the audit entry all share this
            // transaction. An early return or an exception before CommitAsync disposes it
            // uncommitted.
            await using var tx = await context.Database.BeginTransactionAsync();

            var secilen = await context.PurchaseQuotations
                .Include(q => q.Items)
                .FirstOrDefaultAsync(q => q.Id == hedef.Teklif.Id && !q.IsDeleted);

            // This covers a quotation deleted by someone else after the grid was loaded.
            if (secilen is null)
            {
                SetError("Teklif bulunamadı!");
                return;
            }

            // Tedarikçi (cari) zorunlu.
            if (!secilen.SupplierId.HasValue)
            {
                // Firma varsa o isim cari olarak kullanılır; yoksa "Bilinmeyen
                // Firma".
                var ids = await context.Set<Currency>().AsNoTracking()
                    .Where(c => c.CurrencyCode == "TRY")
                    .Select(c => (int?)c.Id).FirstOrDefaultAsync()
                    ?? await context.Set<Currency>().AsNoTracking().OrderBy(c => c.Id)
                        .Select(c => (int?)c.Id).FirstOrDefaultAsync()
                    ?? 0;

                // The currency is TRY by code, otherwise the lowest currency Id, otherwise 0.
                // PartnerCode is stamped from local time to the second.
                var bp = new BusinessPartner
                {
                    PartnerCode = $"OTO-{DateTime.Now:yyMMddHHmmss}",
                    CompanyName = secilen.CompanyName ?? "Bilinmeyen Firma",
                    TaxNumber = secilen.CompanyTaxNumber,
                    Phone = secilen.ContactPhone,
                    Email = secilen.ContactEmail,
                    PartnerType = BusinessPartnerType.Supplier,
                    CurrencyId = ids,
                    IsActive = true
                };
                context.Set<BusinessPartner>().Add(bp);
                // The save is done here so that bp.Id is available for SupplierId; it is still
                // inside the uncommitted transaction.
                await context.SaveChangesAsync();
                secilen.SupplierId = bp.Id;
                context.Denetle(
                    "SatinAlma", "Create", "BusinessPartners", bp.Id,
                    $"Teklif seçiminde OTO- cari oluşturuldu: {bp.PartnerCode} ({bp.CompanyName})",
                    bp.PartnerCode, "INFO");
            }

            // Statü geçişi + SelectionDate + denetim
            var simdi = DateTime.Now;
            // Status and IsSelected are both set. SelectedByUserId stays null when no user is
            // signed in.
            secilen.Status = QuotationStatus.Selected;
            secilen.IsSelected = true;
            secilen.SelectionDate = simdi;
            secilen.SelectionReason = gerekce;
            secilen.SelectedByUserId = _authService.CurrentUser?.Id;

            // This covers every sibling quotation of the requisition, not only the six shown, and
            // includes Drafts and any earlier Selected one. Cancelled and already Rejected
            // quotations are left out, so the audit count covers only quotations that actually
            // change.
            var digerTeklifler = await context.PurchaseQuotations
                .Where(q => q.RequisitionId == secilen.RequisitionId
                            && q.Id != secilen.Id
                            && !q.IsDeleted
                            && q.Status != QuotationStatus.Cancelled
                            && q.Status != QuotationStatus.Rejected)
                .ToListAsync();

            foreach (var d in digerTeklifler)
            {
                d.Status = QuotationStatus.Rejected;
                d.IsSelected = false;
            }

            // Seçilen teklifin fiyat + tedarikçisi talebe uygulanır
            if (secilen.Items.Count > 0)
            {
                // Two live items pointing at the same requisition line make ToDictionary throw;
                // the outer catch reports it and nothing is committed.
                var kalemler = secilen.Items
                    .Where(i => i.RequisitionDetailId.HasValue && !i.IsDeleted)
                    .ToDictionary(i => i.RequisitionDetailId!.Value, i => i);
                if (kalemler.Count > 0)
                {
                    // These lines are tracked, so the assignments below are saved by the final
                    // SaveChangesAsync; deleted flags on them are not checked here.
                    var talepKalemleri = await context.PurchaseRequisitionDetails
                        .Where(d => kalemler.Keys.Contains(d.Id)).ToListAsync();
                    foreach (var rd in talepKalemleri)
                    {
                        var qi = kalemler[rd.Id];
                        // The unit price comes from LineTotal so that discounts folded into it
                        // carry over, and falls back to UnitPrice when quantity is zero. For
                        // example, a 1,050 total over 10 units gives 105.0000. If 12 units were
                        // requested instead of 10, the line total becomes 105 × 12 = 1,260.00;
                        // equal quantities reuse LineTotal directly.
                        var birim = qi.Quantity > 0
                            ? Math.Round(qi.LineTotal / qi.Quantity, 4)
                            : qi.UnitPrice;
                        rd.EstimatedUnitPrice = birim;
                        rd.EstimatedTotal = qi.Quantity == rd.RequestedQuantity
                            ? Math.Round(qi.LineTotal, 2)
                            : Math.Round(birim * rd.RequestedQuantity, 2);
                        rd.PreferredSupplierId = secilen.SupplierId;
                    }
                }
            }

            context.Denetle(
                "SatinAlma", "Update", "PurchaseQuotations", secilen.Id,
                $"Teklif SEÇİLDİ: {secilen.QuotationNumber} ({secilen.DisplayCompany}; {secilen.GrandTotal:N2})" +
                $" — gerekçe: {gerekce}; {digerTeklifler.Count} teklif reddedildi",
                secilen.QuotationNumber, "WARN");

            // One save persists everything above before the commit.
            await context.SaveChangesAsync();
            await tx.CommitAsync();

            var mesaj = secilen.QuotationNumber + " seçildi; fiyat/satıcı talebe uygulandı.";

            // İsteğe bağlı: seçilen teklifle sipariş de oluşturulur
            if (MessageBox.Show(
                    "Seçilen teklifle sipariş de oluşturulsun mu?\n(Hayır derseniz talep listesinden 'Siparişe Dönüştür' ile sonra oluşturabilirsiniz.)",
                    "Sipariş Oluştur", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes)
                == MessageBoxResult.Yes)
            {
                // Conversion runs after the commit, so its failure or exception only extends the
                // message and the selection stands.
                try
                {
                    var sonuc = await _conversionService.ConvertAsync(secilen.RequisitionId);
                    mesaj += sonuc.Basarili
                        ? " " + sonuc.Mesaj
                        : " SİPARİŞ OLUŞTURULAMADI: " + sonuc.Mesaj + " — seçim geçerli; talep listesinden 'Siparişe Dönüştür' ile devam edin.";
                }
                catch (Exception ex)
                {
                    mesaj += " SİPARİŞ OLUŞTURULAMADI: " + ex.Message + " — seçim geçerli; talep listesinden devam edin.";
                }
            }

            // Talep sahibine bildirim: teklif seçildi
            try
            {
                // A separate context is used, and any failure here is swallowed so it cannot turn
                // a committed selection into an error.
                await using var ctx2 = _contextFactory.CreateDbContext();
                var talep = await ctx2.PurchaseRequisitions.AsNoTracking()
                    .Where(r => r.Id == secilen.RequisitionId)
                    .Select(r => new { r.RequestedById, r.RequisitionNumber })
                    .FirstOrDefaultAsync();
                if (talep is not null)
                {
                    await Infrastructure.Services.Notifications.RoleNotifier.SendToUserAsync(
                        _contextFactory, talep.RequestedById,
                        "Talebiniz sonuçlandı",
                        $"{talep.RequisitionNumber} için '{secilen.DisplayCompany}' teklifi seçildi ({secilen.GrandTotal:N2}).",
                        CYRIVIA.Domain.Entities.Notification.NotificationCategory.Order,
                        CYRIVIA.Domain.Entities.Notification.NotificationPriority.High,
                        "PurchaseQuotation", secilen.Id, secilen.QuotationNumber,
                        _authService.CurrentUser?.Id);
                }
            }
            catch { /* bildirim başarıyı bozmaz */ }

            // Reloading refreshes the statuses and flags; LoadDataAsync clears IsLoading itself,
            // and the finally block clears it again.
            SuccessMessage = mesaj;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // The message includes the exception text; any exception thrown before CommitAsync
            // leaves the transaction uncommitted.
            SetError($"Seçim hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
