/*
 * Handles quality control of returned goods and the intake of incoming e-despatches as return
 * receipts. Return lots are turned into display rows by BuildRow, cached in _allRows, and filtered
 * into Satirlar by text. Incoming e-despatches are fetched for the date range, stripped of those
 * already taken in, matched to business partners by tax number, and cached in _tumIrsaliyeler for
 * the despatch list. The intake modal works on _aktifIrsaliye and IceriAlSatirlari. IceriAlKaydet
 * creates a return receipt from the matched lines, approves it, then drops the despatch from the
 * list and reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    public partial class IadeMalKabuluViewModel : PageViewModel
    {
        /// <summary>
        /// Fallback status used whenever no decision can be read from the lot or its transactions.
        /// </summary>
        private const string DurumBekliyor = "Bekliyor";
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly ICurrentUserProvider _currentUser;
        /// <summary>
        /// The return, despatch and import services are optional. When the return or despatch
        /// service is null, the despatch list and intake save quietly do nothing.
        /// </summary>
        private readonly IReturnReceiptService? _returnReceiptService;
        private readonly IEDespatchService? _despatchService;
        private readonly IEDocumentImportService? _importService;
        /// <summary>
        /// Unfiltered rows. ApplyFilter always reads from here, so clearing the search restores
        /// every row without a database trip.
        /// </summary>
        private List<IadeMalKabulSatirVM> _allRows = new();
        private List<IadeIrsaliyeSatirVM> _tumIrsaliyeler = new();
        private bool _irsaliyelerYuklendi;
        /// <summary>
        /// Customer id passed to the receipt service when the modal is saved.
        /// </summary>
        private int _aktifMusteriId;
        /// <summary>
        /// Despatch currently open in the intake modal. Null means no modal work is pending, and
        /// IceriAlKaydet then returns at once.
        /// </summary>
        private IadeIrsaliyeSatirVM? _aktifIrsaliye;
        private IadeFaturaAramaItem? _aktifFatura;
        private string? _imhaGerekcesi;
        /// <summary>
        /// Falls back to 0 when no user is signed in.
        /// </summary>
        private int KullaniciId => _currentUser.UserId ?? 0;

        /// <summary>
        /// Default range is the last 30 days, and the same default is used when either date is
        /// cleared.
        /// </summary>
        [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddDays(-30);
        [ObservableProperty] private DateTime? _endDate = DateTime.Today;
        [ObservableProperty] private string _aramaMetni = "";
        [ObservableProperty] private ObservableCollection<IadeMalKabulSatirVM> _satirlar = new();
        [ObservableProperty] private IadeMalKabulSatirVM? _seciliSatir;
        [ObservableProperty] private int _toplamIadeKalemi;
        [ObservableProperty] private int _bekleyenKalemSayisi;
        [ObservableProperty] private decimal _bekleyenToplamMiktar;
        [ObservableProperty] private string _irsaliyeArama = "";
        [ObservableProperty] private ObservableCollection<IadeIrsaliyeSatirVM> _irsaliyeler = new();
        [ObservableProperty] private string? _iceriAlDurumMesaji;
        [ObservableProperty] private string? _iceriAlFaturaUyarisi;
        [ObservableProperty] private string? _iceriAlBaslik;
        [ObservableProperty] private string? _iceriAlAltBaslik;
        [ObservableProperty] private bool _iceriAlIsleniyor;
        [ObservableProperty] private bool _isIceriAlModalAcik;
        [ObservableProperty] private ObservableCollection<IadeDepoItem> _depolar = new();
        [ObservableProperty] private int _seciliDepoId;
        [ObservableProperty] private ObservableCollection<IadeEslesmeSatirVM> _iceriAlSatirlari = new();
        [ObservableProperty] private int _eslesenSayisi;
        [ObservableProperty] private int _eslesmeyenSayisi;

        public IadeMalKabuluViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, ICurrentUserProvider currentUser,
            IReturnReceiptService? returnReceiptService = null, IEDespatchService? despatchService = null, IEDocumentImportService? importService = null)
            : base("İade Mal Kabulü", "İade edilen ürünlerin kalite kontrolü (karantina → satılabilir)", "PackageVariantClosed")
        {
            _contextFactory = contextFactory;
            _currentUser = currentUser;
            _returnReceiptService = returnReceiptService;
            _despatchService = despatchService;
            _importService = importService;
        }

        /// <summary>
        /// Typing re-filters the cached rows at once, with no reload.
        /// </summary>
        partial void OnAramaMetniChanged(string value) => ApplyFilter();
        partial void OnIrsaliyeAramaChanged(string value) => ApplyIrsaliyeFilter();

        [RelayCommand] private Task Yenile() => LoadAsync();
        [RelayCommand] private Task IceriAl(IadeIrsaliyeSatirVM? satir) => IceriAlAsync(satir);
        /// <summary>
        /// Clearing _aktifIrsaliye makes a later save do nothing until another despatch is opened.
        /// </summary>
        [RelayCommand] private void IceriAlIptal() { IsIceriAlModalAcik = false; _aktifIrsaliye = null; }
        [RelayCommand]
        private async Task IrsaliyeleriYenile() { _irsaliyelerYuklendi = true; await IrsaliyeleriYenileAsync(); }

        private IadeMalKabulSatirVM BuildRow(InventoryLot l, Dictionary<int, (string Number, string Customer)> invoiceMap,
            Dictionary<int, (string Number, string Customer)> receiptMap, Dictionary<int, List<InventoryTransaction>> qcByLot, Dictionary<int, string> userMap)
        {
            // Lots from a sales invoice return look up invoices, and all other lots look up
            // receipts. A lot without a reference id, or with an id missing from the map, shows
            // "-" for both number and customer.
            var fatura = l.SourceType == "SalesInvoiceReturn";
            var map = fatura ? invoiceMap : receiptMap;
            var (no, musteri) = l.SourceReferenceId is int rid && map.TryGetValue(rid, out var v) ? v : ("-", "-");
            var txs = qcByLot.GetValueOrDefault(l.Id) ?? new List<InventoryTransaction>();
            // The latest transaction gives the QC date, the user and, for non-receipt lots, the
            // status.
            var son = txs.OrderByDescending(t => t.TransactionDate).FirstOrDefault();
            // Onaylanmış iade mal kabulünde karar lotun kendisindedir: satılabilir kısım kullanılabilir
            // stokta, imha edilen lot Condemned, karantinada kalan kısım bekler.
            var fisOnayi = l.SourceType == "ReturnReceipt" && txs.Any(t => t.ReferenceType == "ReturnReceipt");
            // ToplamMiktar adds scrapped amounts back onto the remaining lot quantity. A lot
            // holding 7 with a StokImha transaction of -3 shows a total of 10. Transaction signs
            // are dropped with Math.Abs before summing.
            return new IadeMalKabulSatirVM
            {
                LotId = l.Id, SourceReferenceId = l.SourceReferenceId, ProductId = l.ProductId, SourceType = l.SourceType ?? "",
                Kaynak = fatura ? "Fatura" : "İrsaliye", FaturaNo = no, Musteri = musteri, Tarih = l.ReceivedDate,
                UrunKod = l.Product?.ProductCode ?? "-", UrunAd = l.Product?.ProductName ?? "-", Depo = l.Warehouse?.WarehouseName ?? "-",
                UnitCode = l.Unit?.UnitCode ?? "AD", LotNumber = l.LotNumber ?? "", BekleyenMiktar = l.Quantity, KabulMiktari = l.Quantity,
                ToplamMiktar = l.Quantity + txs.Where(t => t.ReferenceType == "StokImha").Sum(t => Math.Abs(t.Quantity)),
                KabulEdilenMiktar = fisOnayi ? l.AvailableQuantity : txs.Where(t => t.ReferenceType == "IadeMalKabul").Sum(t => Math.Abs(t.Quantity)),
                HasarliMiktar = txs.Where(t => t.ReferenceType == "IadeHasarli").Sum(t => Math.Abs(t.Quantity)),
                QcTarihi = son?.TransactionDate, QcKisi = son != null ? userMap.GetValueOrDefault(son.TransactedBy, "-") : null,
                Durum = fisOnayi
                    ? l.QualityStatus switch { QualityStatus.Good => "Satışa Uygun", QualityStatus.Condemned => "İmha", _ => DurumBekliyor }
                    : son?.ReferenceType switch { "IadeMalKabul" => "Satışa Uygun", "IadeHasarli" => "Hasarlı", "StokImha" => "İmha", _ => DurumBekliyor }
            };
        }

        private void ApplyFilter()
        {
            var q = (AramaMetni ?? "").Trim();
            // Matching ignores case under the current culture, and a blank or all-space search
            // shows every row.
            Satirlar = new ObservableCollection<IadeMalKabulSatirVM>(q.Length == 0 ? _allRows : _allRows.Where(r =>
                r.UrunKodAd.Contains(q, StringComparison.CurrentCultureIgnoreCase) || r.Musteri.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || r.FaturaNo.Contains(q, StringComparison.CurrentCultureIgnoreCase) || r.LotNumber.Contains(q, StringComparison.CurrentCultureIgnoreCase)));
        }

        /// <summary>
        /// Filters cached despatches by number, sender or tax number, the same way as ApplyFilter.
        /// </summary>
        private void ApplyIrsaliyeFilter()
        {
            var q = (IrsaliyeArama ?? "").Trim();
            Irsaliyeler = new ObservableCollection<IadeIrsaliyeSatirVM>(q.Length == 0 ? _tumIrsaliyeler : _tumIrsaliyeler.Where(i =>
                i.IrsaliyeNo.Contains(q, StringComparison.CurrentCultureIgnoreCase) || i.Gonderen.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || i.Vkn.Contains(q, StringComparison.CurrentCultureIgnoreCase)));
        }

        /// <summary>Gelen e-İrsaliyeler (tarih aralığı); iade mal kabulüne alınmış olanlar listelenmez.</summary>
        private async Task IrsaliyeleriYenileAsync()
        {
            if (_despatchService == null || _returnReceiptService == null) return;
            try
            {
                // The same 30-day fallback as the date fields, so a cleared date still gives a
                // bounded range.
                var bas = StartDate ?? DateTime.Today.AddDays(-30);
                var son = EndDate ?? DateTime.Today;
                var sonuc = await _despatchService.GetInboxDespatchesAsync(bas, son);
                // A failed or empty fetch leaves the previous despatch list on screen.
                if (!sonuc.IsSuccess || sonuc.Data == null) { SetError(sonuc.Message ?? "e-İrsaliyeler alınamadı."); return; }
                // Numbers already used for return receipts in the same range. A despatch is hidden
                // if either its number or its UUID is among them.
                var alinmis = await _returnReceiptService.GetMevcutEIrsaliyeNumaralarıAsync(bas, son);
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                // Only distinct, non-blank tax numbers go into the partner query.
                var vknler = sonuc.Data.Select(d => d.TargetVknTckn).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
                var cariler = (await ctx.BusinessPartners.AsNoTracking().Where(bp => vknler.Contains(bp.TaxNumber) && bp.IsActive && !bp.IsDeleted)
                        .Select(bp => new { bp.Id, bp.CompanyName, bp.TaxNumber, bp.PartnerType }).ToListAsync())
                    .GroupBy(bp => bp.TaxNumber!).ToDictionary(g => g.Key, g => g.First());
                _tumIrsaliyeler = sonuc.Data
                    .Where(d => !alinmis.Contains(d.DespatchNumber ?? "") && !alinmis.Contains(d.Uuid ?? ""))
                    .Select(d =>
                    {
                        var cari = d.TargetVknTckn != null ? cariler.GetValueOrDefault(d.TargetVknTckn) : null;
                        return new IadeIrsaliyeSatirVM
                        {
                            Uuid = d.Uuid ?? "", IrsaliyeNo = d.DespatchNumber ?? "-", Tarih = d.DespatchDate, Gonderen = d.TargetTitle ?? "-",
                            Vkn = d.TargetVknTckn ?? "-", Tur = d.SenderKind, DurumMetni = d.Status ?? "-", Plaka = d.VehiclePlate ?? "",
                            Sofor = d.DriverName ?? "", CariId = cari?.Id, CariAd = cari?.CompanyName ?? "",
                            CariMusteriMi = cari != null && cari.PartnerType is BusinessPartnerType.Customer or BusinessPartnerType.Both
                        };
                    })
                    .OrderByDescending(i => i.Tarih).ToList();
                ApplyIrsaliyeFilter();
            }
            catch (Exception ex) { SetError($"e-İrsaliye listesi hatası: {ex.Message}"); }
        }

        /// <summary>İrsaliye no'yu notunda taşıyan, stok yazmış (SalesInvoiceReturn lotu olan) İADE faturası.</summary>
        private static async Task<(int Id, string No)> FaturaStokYazmisMiAsync(CyriviaDbContext ctx, string irsaliyeNo)
        {
            // A blank number or the "-" placeholder gives (0, "") without a query, since a bare
            // Contains on those would match unrelated notes.
            if (string.IsNullOrWhiteSpace(irsaliyeNo) || irsaliyeNo == "-") return (0, "");
            var f = await ctx.Set<SalesInvoice>().AsNoTracking()
                .Where(i => !i.IsDeleted && i.InvoiceTypeCode == "IADE" && i.Notes != null && i.Notes.Contains(irsaliyeNo)
                            && ctx.Set<InventoryLot>().Any(l => l.SourceType == "SalesInvoiceReturn" && l.SourceReferenceId == i.Id))
                .Select(i => new { i.Id, i.InvoiceNumber }).FirstOrDefaultAsync();
            return f == null ? (0, "") : (f.Id, f.InvoiceNumber);
        }

        /// <summary>Müşterinin ±30 gün içindeki, irsaliye referansı olmayan İADE faturası sayısı.</summary>
        private static async Task<int> BagsizIadeFaturaSayisiAsync(CyriviaDbContext ctx, int musteriId, DateTime? tarih)
        {
            var t = (tarih ?? DateTime.Today).Date;
            // The end bound is exclusive, so for a date of the 10th the window runs from the 9th
            // of the previous month up to the end of day t+30. Time of day on the input is dropped
            // first.
            var (bas, son) = (t.AddDays(-30), t.AddDays(31));
            return await ctx.Set<SalesInvoice>().AsNoTracking()
                .CountAsync(i => !i.IsDeleted && i.CustomerId == musteriId && i.InvoiceTypeCode == "IADE"
                                 && i.InvoiceDate >= bas && i.InvoiceDate < son && i.DeliveryNoteId == null && string.IsNullOrEmpty(i.DeliveryNoteIds));
        }

        private void GuncelleEslesmeSayaclari()
        {
            // Both counters come from the current rows. Unmatched is the rest, so the two always
            // add up to the row count.
            EslesenSayisi = IceriAlSatirlari.Count(s => s.Eslesti);
            EslesmeyenSayisi = IceriAlSatirlari.Count - EslesenSayisi;
        }

        /// <summary>Modal kaydı: e-İrsaliyeden iade mal kabulü açılır ve onaylanır (onay stoğu oluşturur).</summary>
        [RelayCommand]
        private async Task IceriAlKaydet()
        {
            // The IceriAlIsleniyor check stops a second click from creating a duplicate receipt
            // while the first save is running.
            if (_aktifIrsaliye == null || _returnReceiptService == null || IceriAlIsleniyor) return;
            if (SeciliDepoId <= 0) { SetError("Depo seçiniz."); return; }
            // Counters are refreshed so the modal shows the same match totals the save is about to
            // use.
            GuncelleEslesmeSayaclari();
            IceriAlIsleniyor = true;
            try
            {
                // Unmatched rows and rows with zero accepted quantity are left out. The despatch
                // quantity is still sent as the source line, next to the accepted quantity.
                var satirlar = IceriAlSatirlari.Where(s => s.Eslesti && s.KabulMiktari > 0).Select(s => (new ProductMatchResult
                {
                    LineNumber = s.LineNumber, MatchedProductId = s.EslesenUrunId, MatchedUnitId = s.EslesenBirimId,
                    SourceLine = new IncomingLineItem { ProductName = s.KaynakAd, Quantity = s.IrsaliyeMiktari, UnitCode = s.BirimKod, SellerProductCode = s.KaynakKod },
                    ReturnLotNumber = s.PartiNo, ReturnExpiryDate = s.Skt,
                    ReturnDispositionCode = s.DurumSecim == "İmha" ? "SCRAP" : s.DurumSecim == "Hasarlı" ? "QUARANTINE" : "SALEABLE"
                }, s.KabulMiktari)).ToList();
                // Tells approval that at least one line is being scrapped, along with the stored
                // scrap reason.
                var imha = satirlar.Any(s => s.Item1.ReturnDispositionCode == "SCRAP");
                var olustur = await _returnReceiptService.CreateReturnReceiptFromDespatchAsync(_aktifMusteriId, SeciliDepoId, _aktifIrsaliye.Uuid,
                    _aktifIrsaliye.IrsaliyeNo, _aktifIrsaliye.Tarih, _aktifIrsaliye.Plaka, _aktifIrsaliye.Sofor, KullaniciId, satirlar);
                // On either failure the modal stays open with its rows, so the operator can
                // correct and retry.
                if (!olustur.IsSuccess) { SetError(olustur.ErrorMessage ?? "İade mal kabulü oluşturulamadı."); return; }
                // Approval is a separate step after creation. It receives the new receipt id from
                // the create result, and the existing comment notes that approval writes the
                // stock.
                var onay = await _returnReceiptService.ApproveAsync(olustur.Data, KullaniciId, imha, _imhaGerekcesi);
                if (!onay.IsSuccess) { SetError(onay.ErrorMessage ?? "İade mal kabulü onaylanamadı."); return; }
                // The despatch is removed locally so it disappears from the list without fetching
                // the inbox again.
                _tumIrsaliyeler.RemoveAll(x => x.Uuid == _aktifIrsaliye.Uuid);
                ApplyIrsaliyeFilter();
                IsIceriAlModalAcik = false;
                // The message still reads _aktifIrsaliye, so it has to run before the field is
                // cleared on the next line.
                SetSuccess($"İade mal kabulü oluşturuldu: {_aktifIrsaliye.IrsaliyeNo} (#{olustur.Data}).");
                _aktifIrsaliye = null;
                await LoadAsync();
            }
            finally { IceriAlIsleniyor = false; }
        }
    }

    /// <summary>İrsaliye listesi satırı.</summary>
    public partial class IadeIrsaliyeSatirVM : ObservableObject
    {
        /// <summary>
        /// These plain auto-properties send no change notice; only Plaka and Sofor, generated by
        /// ObservableProperty, update bound views after load.
        /// </summary>
        public string Uuid { get; set; }
        /// <summary>
        /// Drives both the sort order of the despatch list and TarihMetni.
        /// </summary>
        public DateTime? Tarih { get; set; }
        public int? CariId { get; set; }
        public string CariAd { get; set; }
        public bool CariMusteriMi { get; set; }
        /// <summary>
        /// A CariId of 0 counts as no account, the same as null, so CariGosterim falls back to
        /// "cari tanımsız".
        /// </summary>
        public bool CariVar => CariId.HasValue && CariId.Value > 0;
        /// <summary>Liste göstergesi: "{Ad} (Müşteri|Satıcı)" / "cari tanımsız".</summary>
        public string CariGosterim => CariVar ? $"{CariAd} ({(CariMusteriMi ? "Müşteri" : "Satıcı")})" : "cari tanımsız";
        public DateTime? FiiliSevkTarihi { get; set; }
        /// <summary>Tarih görsel özeti.</summary>
        public string TarihMetni => Tarih.HasValue ? Tarih.Value.ToString("dd.MM.yyyy") : "-";

        [ObservableProperty] private string _plaka;
        [ObservableProperty] private string _sofor;

        /// <summary>
        /// Placeholders keep the list from showing empty cells when the despatch lacks a value.
        /// </summary>
        public string IrsaliyeNo { get; set; } = "-";
        public string Gonderen { get; set; } = "-";
        public string Vkn { get; set; } = "-";
        public string Tur { get; set; } = "Bilinmiyor";
        public string DurumMetni { get; set; } = "-";
    }

    /// <summary>Eşleşme satırı.</summary>
    public partial class IadeEslesmeSatirVM : ObservableObject
    {
        public int LineNumber { get; set; }
        public string KaynakKod { get; set; } = "";
        public string KaynakAd { get; set; } = "";
        public decimal IrsaliyeMiktari { get; set; }
        /// <summary>
        /// The shortfall test is strict: accepting exactly IrsaliyeMiktari leaves EksikGeldi false,
        /// and accepting more than it also leaves it false.
        /// </summary>
        [ObservableProperty] private decimal _kabulMiktari;
        [ObservableProperty] private string _partiNo;
        [ObservableProperty] private DateTime? _skt;
        /// <summary>ComboBox: 'Satışa Uygun' | 'Hasarlı' | 'İmha'.</summary>
        [ObservableProperty] private string _durumSecim = "Satışa Uygun";
        public string BirimKod { get; set; } = "";
        [ObservableProperty]
        private int? _eslesenUrunId;
        [ObservableProperty] private string _eslesenUrunKod;
        [ObservableProperty] private string _eslesenUrunAd;
        /// <summary>
        /// Sent to the receipt service as the matched unit, and may stay null.
        /// </summary>
        public int? EslesenBirimId { get; set; }

        [ObservableProperty] private string _eslesmeTipi = "Eşleşmedi";

        /// <summary>
        /// Null and any id of zero or below both count as unmatched, so a product id of 0 never
        /// shows the row as matched.
        /// </summary>
        public bool Eslesti => EslesenUrunId.HasValue && EslesenUrunId.Value > 0;
        /// <summary>Eksik geldi rozeti (KabulMiktari < IrsaliyeMiktari).</summary>
        public bool EksikGeldi => KabulMiktari < IrsaliyeMiktari;

        /// <summary>Eşleşti bloğunun tersi (henüz eşleştirilmemiş).</summary>
        public bool EslesmeYok => !Eslesti;

        /// <summary>
        /// EksikGeldi is computed, so it raises its own change notice whenever KabulMiktari
        /// changes; without it the shortfall badge would keep showing the old state after an edit.
        /// </summary>
        partial void OnKabulMiktariChanged(decimal value) => OnPropertyChanged(nameof(EksikGeldi));
        /// <summary>
        /// Eslesti and EslesmeYok both derive from EslesenUrunId, so both notices go out together
        /// to keep the matched and unmatched blocks from showing at once.
        /// </summary>
        partial void OnEslesenUrunIdChanged(int? value)
        {
            OnPropertyChanged(nameof(Eslesti));
            OnPropertyChanged(nameof(EslesmeYok));
        }
    }

    /// <summary>Depo combo kaynağı.</summary>
    public class IadeDepoItem
    {
        public int Id { get; set; }
        /// <summary>Depo adı (combo gösterimi).</summary>
        public string Ad { get; set; } = "";
    }

    /// <summary>Eşleştirme için ürün arama sonucu.</summary>
    public class IadeUrunAramaItem
    {
        public int Id { get; set; }
        /// <summary>Stok kodu.</summary>
        public string Kod { get; set; } = "";
        /// <summary>Stok adı.</summary>
        public string Ad { get; set; } = "";
        /// <summary>Barkod/GTIN.</summary>
        public string Gtin { get; set; }
        /// <summary>Ölçü birimi Id.</summary>
        public int BirimId { get; set; }
    }

    /// <summary>Fatura arama sonucu.</summary>
    public class IadeFaturaAramaItem
    {
        public int Id { get; set; }
        /// <summary>Fatura no.</summary>
        public string FaturaNo { get; set; } = "";
        /// <summary>Fatura tarihi.</summary>
        public DateTime Tarih { get; set; }
        /// <summary>Müşteri cari id.</summary>
        public int MusteriId { get; set; }
        /// <summary>Müşteri adı.</summary>
        public string Musteri { get; set; } = "-";
        /// <summary>Genel toplam.</summary>
        public decimal Tutar { get; set; }
        /// <summary>Tarih görsel özeti.</summary>
        public string TarihMetni => Tarih.ToString("dd.MM.yyyy");
        /// <summary>Tutar görsel özeti.</summary>
        public string TutarMetni => Tutar.ToString("N2") + " ₺";
    }
}
