/*
 * Lists every document that still looks unposted to accounting and gives each one a reason code
 * and a summary card. LoadDataAsync first reads the distinct (SourceModule, SourceDocumentId)
 * pairs from live, non-cancelled ledger transactions. It turns them into one id set per module. It
 * then queries each document type (sales and purchase invoices, sales returns, current-account
 * rows, grouped inventory rows, bank transactions, expense vouchers and transfers) and checks each
 * document against those sets through the classifiers and Uret. The sorted result goes into
 * _allFindings, and ApplyFilter builds the visible Findings from it using ShowFalseAlarms and
 * ActiveReason. Nothing shows until a load has succeeded. OpenSourceAsync and ExportToExcel act on
 * the selected finding and on the visible list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting.Audit;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// "Bekleyen Belgeler" — muhasebeleşmemiş GÖRÜNEN belgelerin TÜM tipleri, her birinin
/// nedeniyle birlikte.
///
/// Sınıflandırma SİSTEMİN HALİNİ söyler (toplu post bekliyor / motor okumuyor / yanlış alarm),
/// bir oran ya da yüzde demez.
/// </summary>
public partial class PendingPostingViewModel : PageViewModel
{
    /// <summary>
    /// A fresh context is created from this factory on each load and disposed when LoadDataAsync
    /// leaves its try block.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Passed unchanged to AuditNavigator so it can resolve whatever it needs to open a source
    /// document.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// The visible list; ApplyFilter replaces it with a new collection each time and never edits it
    /// in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AuditFinding> _findings = new();
    /// <summary>Neden bazlı özet kartları (toplu post / motor bekliyor / yanlış alarm).</summary>
    [ObservableProperty]
    private ObservableCollection<BeklemeOzet> _summaries = new();
    /// <summary>
    /// The full sorted result of the last successful load; ApplyFilter reads it as its source, so
    /// filters never need another query.
    /// </summary>
    private List<AuditFinding> _allFindings = new();
    /// <summary>Aktif neden filtresi — kart tıklanınca listeyi süzer.</summary>
    [ObservableProperty]
    private string? _activeReason;
    /// <summary>
    /// When false, flag-only findings are hidden from Findings but still counted in the cards; a
    /// change re-runs ApplyFilter through OnShowFalseAlarmsChanged.
    /// </summary>
    [ObservableProperty]
    private bool _showFalseAlarms;

    /// <summary>
    /// These totals are taken over all findings before any filter, so the cards do not change when
    /// the user filters.
    /// </summary>
    [ObservableProperty]
    private int _reallyPendingCount;
    [ObservableProperty]
    private int _engineIgnoresCount;
    [ObservableProperty]
    private int _flagOnlyCount;
    [ObservableProperty]
    private decimal _reallyPendingAmount;

    /// <summary>Toplu muhasebeleştirme bu belgeyi okuyor ama fiş henüz kesilmemiş.</summary>
    private const string TopluBekliyor = "TOPLU_POST_BEKLIYOR";
    /// <summary>Toplu post bu belge tipini hiç okumuyor — belge süresiz bekler.</summary>
    private const string MotorOkumuyor = "MOTOR_OKUMUYOR";
    /// <summary>Muhasebe fişi ZATEN var; yalnız IsAccounted bayrağı yazılmamış — yapılacak
    /// iş yok, yalnız sayımı bozar.</summary>
    private const string BayrakYazilmiyor = "BAYRAK_YAZILMIYOR";

    /// <summary>
    /// Bound to the list selection; OpenSourceAsync reads its NavigationTarget.
    /// </summary>
    [ObservableProperty]
    private AuditFinding? _selectedFinding;

    public override string RequiredPermissionCode => "ACC.JOURNALAUDIT.VIEW";

    public PendingPostingViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base("Bekleyen Belgeler",
               "Muhasebeleşmemiş görünen belgeler ve her birinin neden beklediği",
               "ClockAlert")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Acts as a toggle: clicking the active card again, or passing null or empty, clears the
    /// filter. For example, with ActiveReason "MOTOR_OKUMUYOR", the same code gives null, while
    /// "TOPLU_POST_BEKLIYOR" switches to it.
    /// </summary>
    [RelayCommand]
    private void SelectReason(string? reason)
    {
        ActiveReason = string.IsNullOrEmpty(reason) || reason == ActiveReason
            ? null : reason;
        ApplyFilter();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // Set before the try so the finally block always resets it, even when a query throws.
        IsLoading = true;
        ClearError();
        try
        {
            // Collects the findings of every document type before counting and sorting.
            var all = new List<AuditFinding>();
            await using var context = await _contextFactory.CreateDbContextAsync();

            // GL'in kaynak modül / belge anahtarları — "toplu post bekliyor" ile "bayrak
            // yazılmıyor" GL'in KENDİSİNDEN bakılarak ayrılır.
            var glCiftleri = await context.LedgerTransactions
                .Where(t => !t.IsDeleted && t.Status != Domain.Entities.Accounting.VoucherStatus.Iptal && t.SourceDocumentId != null
                            && t.SourceModule != null)
                .Select(t => new { t.SourceModule, DocId = t.SourceDocumentId!.Value })
                .Distinct()
                .ToListAsync();
            // Returns the document ids whose ledger SourceModule matches any given name, ignoring
            // case. Ids are kept per module because different document tables reuse the same
            // integer ids. For example, Mevcut("Finans-Virman") yields only transfer ids.
            HashSet<int> Mevcut(params string[] moduller)
            {
                // Each module is passed in both accented and ASCII spellings, so either form found
                // in the ledger matches.
                var s = new HashSet<string>(moduller, StringComparer.OrdinalIgnoreCase);
                return glCiftleri.Where(x => s.Contains(x.SourceModule))
                    .Select(x => x.DocId).ToHashSet();
            }
            // Ids from the COGS module; StokSiniflandir compares them against delivery-note
            // reference ids, not sales invoice ids.
            var glSatisFatura = Mevcut("Satış-COGS", "Satis-COGS");
            // Ids from the invoice module; used for sales invoices and for current-account rows
            // that point to one.
            var glSatisFaturaH = Mevcut("Satış-Fatura", "Satis-Fatura");
            var glAlisFatura = Mevcut("Alış-Fatura", "Alis-Fatura");
            var glSatisIade = Mevcut("Satış-İade", "Satis-Iade");
            // Collection and payment entries share one set, which CatSiniflandir checks against
            // the current-account row's own Id rather than its DocumentId.
            var glFinans = Mevcut("Finans-Tahsilat", "Finans-Tediye");
            var glGider = Mevcut("Gider-Fişi", "Gider-Fisi");
            var glVirman = Mevcut("Finans-Virman");
            var glBankaMasraf = Mevcut("Finans-BankaMasraf");

            // Only rows that are not deleted and not flagged IsAccounted are read; the customer
            // name stays null when no customer is attached.
            var satislar = await context.SalesInvoices
                .Where(i => !i.IsDeleted && !i.IsAccounted)
                .Select(i => new { i.Id, i.InvoiceNumber, Tarih = i.InvoiceDate,
                                    Tutar = i.TotalAmount,
                                    Cari = i.Customer != null ? i.Customer.CompanyName : null })
                .ToListAsync();
            // If the invoice id already has a ledger entry in the invoice module, the finding is
            // flag-only; otherwise the invoice is waiting for batch posting.
            foreach (var s in satislar)
                all.Add(Uret("Satış faturası", s.Id, s.InvoiceNumber, s.Tarih, s.Cari,
                    s.Tutar, glSatisFaturaH.Contains(s.Id) ? BayrakYazilmiyor : TopluBekliyor,
                    AuditNavigationKind.SatisFaturasi));

            var alislar = await context.PurchaseInvoices
                .Where(i => !i.IsDeleted && !i.IsAccounted)
                .Select(i => new { i.Id, i.InvoiceNumber, Tarih = i.InvoiceDate,
                                    Tutar = i.TotalAmount,
                                    Cari = i.Supplier != null ? i.Supplier.CompanyName : null })
                .ToListAsync();
            foreach (var a in alislar)
                all.Add(Uret("Alış faturası", a.Id, a.InvoiceNumber, a.Tarih, a.Cari, a.Tutar,
                    glAlisFatura.Contains(a.Id) ? BayrakYazilmiyor : TopluBekliyor,
                    AuditNavigationKind.AlisFaturasi));

            // Returns navigate through the sales invoice target with the return's own id, because
            // the classifier has no separate return target.
            var iadeler = await context.SalesReturns
                .Where(r => !r.IsDeleted && !r.IsAccounted)
                .Select(r => new { r.Id, r.ReturnNumber, Tarih = r.ReturnDate,
                                    r.TotalAmount,
                                    Cari = r.Customer != null ? r.Customer.CompanyName : null })
                .ToListAsync();
            foreach (var r in iadeler)
                all.Add(Uret("Satış iadesi", r.Id, r.ReturnNumber, r.Tarih, r.Cari, r.TotalAmount,
                    glSatisIade.Contains(r.Id) ? BayrakYazilmiyor : TopluBekliyor,
                    AuditNavigationKind.SatisFaturasi));

            // Cari satırları: sınıflandırma KAYDIN KENDİ tipinden yapılır.
            var cariler = await context.CurrentAccountTransactions
                .Where(c => c.IsActive && !c.IsAccounted)
                .Select(c => new { c.Id, c.TransactionType, c.DocumentNumber, Tarih = c.TransactionDate,
                    c.DocumentId,
                    c.DebitAmount, c.CreditAmount,
                    Cari = c.CustomerId != null ? context.BusinessPartners.Where(x => x.Id == c.CustomerId).Select(x => x.CompanyName).FirstOrDefault()
                           : context.BusinessPartners.Where(x => x.Id == c.SupplierId).Select(x => x.CompanyName).FirstOrDefault() })
                .ToListAsync();
            // Current-account rows are read where IsActive is true rather than where a deleted
            // flag is false.
            foreach (var c in cariler)
            {
                // A row carries its amount on one side only; debit 0 and credit 250 gives 250, and
                // if both are 0 the amount is 0.
                decimal tutar = c.DebitAmount != 0 ? c.DebitAmount : c.CreditAmount;
                // The row is classified by its own TransactionType; DocumentId is used only for
                // invoice and return types.
                var (tur, neden, hedef) = CatSiniflandir(c.TransactionType, c.DocumentId,
                    glSatisFaturaH, glAlisFatura, glSatisIade, glFinans, c.Id);
                all.Add(Uret(tur, c.Id, c.DocumentNumber, c.Tarih, c.Cari, tutar, neden, hedef));
            }

            // Stok: kayıt sayısı değil GRUPLANMIŞ belgeler — bir belge N stok satırı
            // üretebiliyor.
            var bekleyenStok = await context.InventoryTransactions
                .Where(t => !t.IsAccounted && !t.IsDeleted)
                .Select(t => new { t.Id, t.TransactionType, t.ReferenceType, t.ReferenceId,
                                    t.TransactionDate, t.TotalCost, t.LotNumber })
                .ToListAsync();
            // Goods receipt ids whose linked purchase invoice already has a ledger entry. The
            // invoice pairs are loaded into memory first, then filtered against glAlisFatura.
            var glGrMevcut = (await context.PurchaseInvoices
                    .Where(pi => !pi.IsDeleted && pi.GoodsReceiptId != null)
                    .Select(pi => new { GrId = pi.GoodsReceiptId!.Value, pi.Id })
                    .ToListAsync())
                .Where(x => glAlisFatura.Contains(x.Id))
                .Select(x => x.GrId)
                .ToHashSet();

            // Rows that share type, reference type and reference id become one finding. Rows with
            // a null ReferenceId and the same type and reference type also collapse together.
            foreach (var grp in bekleyenStok
                .GroupBy(t => new { t.TransactionType, t.ReferenceType, t.ReferenceId }))
            {
                // The first row of the group supplies the date and, without a reference, the lot
                // number and id.
                var ilk = grp.First();
                // A null TotalCost counts as 0. For example, costs 100, null and 40 give 140.
                decimal toplam = grp.Sum(x => x.TotalCost ?? 0);
                var (tur, neden, hedef) = StokSiniflandir(grp.Key.TransactionType,
                    grp.Key.ReferenceType, grp.Key.ReferenceId, glSatisFatura, glGrMevcut);
                // A referenced group shows "#42" for ReferenceId 42; an unreferenced one shows the
                // first row's lot number, which may be null.
                string no = grp.Key.ReferenceId.HasValue ? $"#{grp.Key.ReferenceId}" : ilk.LotNumber;
                // For a delivery note with 3 stock rows, " · 3 stok satırı tek belgede toplandı."
                // is added to the detail text.
                string? ekDetay = grp.Count() > 1
                    ? $"  ·  {grp.Count()} stok satırı tek belgede toplandı."
                    : null;
                // The reference id becomes the finding's DocumentId and navigation id, so the
                // target screen opens the referenced document, not the stock row.
                all.Add(Uret(tur, grp.Key.ReferenceId ?? ilk.Id, no,
                    ilk.TransactionDate, null, toplam, neden, hedef, ekDetay));
            }

            var bankaBekleyen = await context.BankTransactions
                .Where(b => !b.IsAccounted && b.IsActive && !b.IsDeleted)
                .Select(b => new { b.Id, b.TransactionType, b.TransactionNumber,
                                    Tarih = b.TransactionDate, b.Amount,
                                    b.Description })
                .ToListAsync();
            foreach (var b in bankaBekleyen)
            {
                // Only FEE bank transactions count as read by batch posting; any other type is
                // marked as ignored by the engine unless it is found in the bank-fee ledger set.
                bool ilgili = b.TransactionType == BankTransactionType.FEE;
                string neden = glBankaMasraf.Contains(b.Id)
                    ? BayrakYazilmiyor
                    : (ilgili ? TopluBekliyor : MotorOkumuyor);
                all.Add(Uret($"Banka hareketi ({Aciklama(b.TransactionType)})",
                    b.Id, b.TransactionNumber, b.Tarih, null, b.Amount, neden, null));
            }

            // Expense vouchers never get the batch-pending code: they are either flag-only or
            // ignored by the engine.
            var gider = await context.ExpenseVouchers
                .Where(v => !v.IsDeleted && !v.IsAccounted)
                .Select(v => new { v.Id, v.VoucherNumber, Tarih = v.VoucherDate,
                                    v.GrandTotal, v.Status,
                                    Cari = context.BusinessPartners.Where(x => x.Id == v.SupplierId).Select(x => x.CompanyName).FirstOrDefault() })
                .ToListAsync();
            foreach (var v in gider)
            {
                // An existing ledger entry decides first; only then does the engine-ignores code
                // apply.
                string neden = glGider.Contains(v.Id) ? BayrakYazilmiyor : MotorOkumuyor;
                // Fiş onaylı değilse nedeni ayrıca belirtilir.
                string? ek = v.Status != ExpenseVoucherStatus.Onaylandi
                    ? "  ·  Fiş onaylı değil — onaylanınca muhasebe fişi anlık kesilir." : null;
                // Aciklama(v.Status) puts the voucher status into the title, and the approval
                // note, when present, goes onto the detail.
                all.Add(Uret($"Gider fişi ({Aciklama(v.Status)})", v.Id, v.VoucherNumber,
                    v.Tarih, v.Cari, v.GrandTotal, neden, AuditNavigationKind.GiderFisi, ek));
            }

            var virmanlar = await context.Transfers
                .Where(t => !t.IsDeleted && !t.IsAccounted)
                .Select(t => new { t.Id, t.TransferNumber, Tarih = t.TransferDate, t.Amount, t.Status })
                .ToListAsync();
            foreach (var t in virmanlar)
            {
                // Only CONFIRMED transfers count as batch pending; any other status is marked as
                // ignored by the engine and gets the extra note.
                bool onayli = t.Status == Domain.Entities.Finance.TransferStatus.CONFIRMED;
                string neden = glVirman.Contains(t.Id)
                    ? BayrakYazilmiyor
                    : (onayli ? TopluBekliyor : MotorOkumuyor);
                // The note is added even when the ledger check has already marked the transfer as
                // flag-only.
                string? ek = onayli ? null : "  ·  Virman onaylı değil — motor yalnız onaylı virmanı okur.";
                all.Add(Uret("Virman", t.Id, t.TransferNumber, t.Tarih, null, t.Amount, neden,
                    null, ek));
            }

            // Each finding carries exactly one of the three codes, so these three counts add up to
            // the total number of findings.
            ReallyPendingCount = all.Count(f => f.RuleCode == TopluBekliyor);
            EngineIgnoresCount = all.Count(f => f.RuleCode == MotorOkumuyor);
            FlagOnlyCount = all.Count(f => f.RuleCode == BayrakYazilmiyor);
            ReallyPendingAmount = all.Where(f => f.RuleCode == TopluBekliyor)
                .Sum(f => f.Amount ?? 0);

            // One card per reason code, in a fixed order. The first card's amount equals
            // ReallyPendingAmount, and all cards ignore the active filter.
            Summaries = new ObservableCollection<BeklemeOzet>
            {
                new(TopluBekliyor, "Toplu post bekliyor", ReallyPendingCount,
                    all.Where(f => f.RuleCode == TopluBekliyor).Sum(f => f.Amount ?? 0),
                    "Motor bu tipi okuyor ama henüz çalıştırılmamış — \"Muhasebeleştir\" ekranından post edilir."),
                new(MotorOkumuyor, "Motor bu tipi okumuyor", EngineIgnoresCount,
                    all.Where(f => f.RuleCode == MotorOkumuyor).Sum(f => f.Amount ?? 0),
                    "Kalıcı bekler — post edilmesi için motora blok eklenmeli (ör. mal kabul için GR-IR 159)."),
                new(BayrakYazilmiyor, "Bayrak yazılmıyor (yanlış alarm)", FlagOnlyCount,
                    all.Where(f => f.RuleCode == BayrakYazilmiyor).Sum(f => f.Amount ?? 0),
                    "Muhasebe fişi ZATEN kesilmiş; yalnız IsAccounted bayrağı işaretlenmemiş — yapılacak iş yok."),
            };

            // Sorted by the Severity enum's underlying order, then newest first. Null dates count
            // as DateTime.MinValue, so they go to the end of each severity group.
            _allFindings = all.OrderBy(f => f.Severity).ThenByDescending(f => f.DocumentDate ?? DateTime.MinValue)
                .ToList();
            // The current reason filter and false-alarm setting are applied again to the new data,
            // so a reload keeps the user's view.
            ApplyFilter();
            // Set only after a load has fully succeeded.
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost message. Because the lists are only assigned
            // after every query, a failing query leaves the previous results on screen.
            SetError($"Kuyruk okunamadı: {ex.GetBaseException().Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #region TEK siniflandirma kaynagi
    /// <summary>
    /// Cari hareketin tipine göre başlık, neden ve gidilecek ekranı döndürür.
    /// </summary>
    private static (string Tur, string Neden, AuditNavigationKind? Hedef) CatSiniflandir(
        CurrentTransactionType tip, int? belgeId,
        HashSet<int> glSatis, HashSet<int> glAlis, HashSet<int> glIade,
        HashSet<int> glTahsilat, int catId) => tip switch
    {
        CurrentTransactionType.SalesInvoice =>
            ("Cari hareket — satış faturası",
             belgeId is int fid && glSatis.Contains(fid) ? BayrakYazilmiyor : TopluBekliyor,
             AuditNavigationKind.SatisFaturasi),
        CurrentTransactionType.PurchaseInvoice =>
            ("Cari hareket — alış faturası",
             belgeId is int fid && glAlis.Contains(fid) ? BayrakYazilmiyor : TopluBekliyor,
             AuditNavigationKind.AlisFaturasi),
        CurrentTransactionType.SALES_RETURN or CurrentTransactionType.PURCHASE_RETURN =>
            ("Cari hareket — iade",
             belgeId is int fid && (glIade.Contains(fid) || glSatis.Contains(fid)
                                     || glAlis.Contains(fid))
                ? BayrakYazilmiyor : TopluBekliyor,
             AuditNavigationKind.SatisFaturasi),
        CurrentTransactionType.Collection or CurrentTransactionType.Payment =>
            ("Cari hareket — tahsilat/tediye",
             glTahsilat.Contains(catId) ? BayrakYazilmiyor : TopluBekliyor,
             AuditNavigationKind.TahsilatMakbuzu),
        // Diğer tipleri toplu post okumuyor.
        _ => ($"Cari hareket — {Aciklama(tip)}", MotorOkumuyor, null),
    };

    /// <summary>
    /// Gruplanmış stok belgesinin tipine ve referansına göre başlık, neden ve gidilecek
    /// ekranı döndürür.
    /// </summary>
    private static (string Tur, string Neden, AuditNavigationKind? Hedef) StokSiniflandir(
        InventoryTransactionType tip, string? refTip, int? refId,
        HashSet<int> glCogs, HashSet<int> glMalKabul)
    {
        // A stock-out referencing a delivery note is checked against the COGS ledger ids by that
        // delivery note's id. With no reference id it is always batch pending.
        if (tip == InventoryTransactionType.Out && refTip == "DeliveryNote")
            return ("Sevk stok çıkışı (COGS)",
                    refId is int sid && glCogs.Contains(sid) ? BayrakYazilmiyor : TopluBekliyor,
                    AuditNavigationKind.Irsaliye);
        // Mal kabul girişi: faturası GL'e düşmüşse yanlış alarm, değilse motor okumuyor.
        if (tip == InventoryTransactionType.In && refTip == "GoodsReceipt")
            return ("Mal kabul stok girişi",
                    refId is int grId && glMalKabul.Contains(grId) ? BayrakYazilmiyor : MotorOkumuyor,
                    AuditNavigationKind.MalKabul);
        // Production, scrap and consumption rows have no ledger check here, so they always count
        // as batch pending.
        if (tip is InventoryTransactionType.Production or InventoryTransactionType.Scrap
            or InventoryTransactionType.Consumption)
            return ($"Stok hareketi — {Aciklama(tip)}", TopluBekliyor, null);
        // Any other inventory type, including In and Out rows with other reference types, is
        // marked as ignored by the engine.
        return ($"Stok hareketi — {Aciklama(tip)}", MotorOkumuyor, null);
    }

    /// <summary>
    /// Builds one finding from a document and its reason code. The code fixes the severity, rule
    /// name, suggested action and base detail, and ekDetay is added to the end of the detail.
    /// </summary>
    private static AuditFinding Uret(string tur, int id, string? no, DateTime? tarih, string? cari,
        decimal tutar, string neden, AuditNavigationKind? hedef, string? ekDetay = null)
    {
        // Any code other than the two named ones falls to the last branch, so an unknown code is
        // shown as a flag-only finding with Bilgi severity.
        var (sev, ad, eylem, detay) = neden switch
        {
            var n when n == TopluBekliyor => (AuditSeverity.Kritik, "Toplu post bekliyor",
                "\"Muhasebeleştir\" ekranından dönemi post et",
                "Motor bu belge tipini okuyor ama muhasebe fişi henüz kesilmemiş."),
            var n when n == MotorOkumuyor => (AuditSeverity.Uyari, "Motor bu tipi okumuyor",
                "Motora blok eklenmeli — kendiliğinden post edilmez",
                "Toplu muhasebeleştirme bu belge tipi için hiçbir fiş üretmiyor; belge süresiz bekler."),
            _ => (AuditSeverity.Bilgi, "Bayrak yazılmıyor (yanlış alarm)",
                "İşlem gerekmez — fiş zaten kesilmiş",
                "Muhasebe fişi defterde MEVCUT; yalnız belgenin IsAccounted bayrağı işaretlenmemiş."),
        };
        // Title and DocumentKind both use the same text, and Amount is always set, even when it is
        // 0.
        return new AuditFinding
        {
            Severity = sev,
            RuleCode = neden,
            RuleName = ad,
            Title = tur,
            Detail = detay + (ekDetay ?? string.Empty),
            DocumentKind = tur,
            DocumentId = id,
            DocumentNumber = no,
            DocumentDate = tarih,
            PartnerName = cari,
            Amount = tutar,
            SuggestedAction = eylem,
            NavigationTarget = hedef.HasValue ? new AuditNavigationTarget(hedef.Value, id) : null,
        };
    }

    /// <summary>
    /// Reads the DescriptionAttribute of the enum member with reflection and uses the member name
    /// as a fallback. A value with no matching field, such as an undefined number, makes GetField
    /// return null and also falls back to ToString.
    /// </summary>
    private static string Aciklama<T>(T deger) where T : Enum
    {
        var nitelikler = typeof(T).GetField(deger.ToString())?
            .GetCustomAttributes(typeof(DescriptionAttribute), false);
        if (nitelikler == null || nitelikler.Length <= 0) return deger.ToString();
        return ((DescriptionAttribute)nitelikler[0]).Description;
    }
    #endregion

    /// <summary>
    /// Generated hook from the ShowFalseAlarms property, so toggling the checkbox filters at once.
    /// </summary>
    partial void OnShowFalseAlarmsChanged(bool value) => ApplyFilter();

    /// <summary>
    /// False alarms are removed first and the reason filter comes second. Choosing the flag-only
    /// card while ShowFalseAlarms is false therefore gives an empty list.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<AuditFinding> src = _allFindings;
        if (!ShowFalseAlarms) src = src.Where(f => f.RuleCode != BayrakYazilmiyor);
        if (!string.IsNullOrEmpty(ActiveReason)) src = src.Where(f => f.RuleCode == ActiveReason);
        Findings = new ObservableCollection<AuditFinding>(src);
    }

    public event System.Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        // The check uses the visible list, so a filter that hides every row also blocks export
        // even when findings exist.
        if (Findings.Count == 0) { SetError("Dışa aktarılacak kayıt yok."); return; }
        // Eventi olmayan bir VM'in zorla export yapmaması gerek — ekran toolbar'dan açar.
        ExportToExcelRequested?.Invoke();
    }

    [RelayCommand]
    private async Task OpenSourceAsync()
    {
        // Returns quietly when nothing is selected or when the finding has no navigation target,
        // as with bank, transfer and some stock findings.
        if (SelectedFinding?.NavigationTarget is not { } target) return;
        // Navigation errors are shown through SetError instead of reaching the command, which
        // keeps the page usable.
        try { await AuditNavigator.GitAsync(_serviceProvider, target); }
        catch (Exception ex) { SetError($"Belgeye gidilemedi: {ex.GetBaseException().Message}"); }
    }
}
