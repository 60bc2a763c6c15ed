/*
 * Backs the desktop dispatch screens with summary and item rows, selectable rows for splitting a
 * dispatch list or merging others into it, vehicle, driver and warehouse picks, and the dispatch
 * pool where cases are assigned to order lines. The split and merge rows clamp their own input.
 * They call the callback given at construction only when a stored value actually changes, so the
 * owning screen can recompute. Each PoolOrderItem wraps every source line in a PoolLineItem and
 * hands all of them the same callback. Order-level totals are computed from the lines on every
 * read and are re-announced only when BildirSecim is called.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sevkiyat listesi özet satırı.
/// </summary>
public class DispatchListDto
{
    public int Id { get; set; }
    public string DispatchNumber { get; set; } = "";
    public DateTime DispatchDate { get; set; }
    public string WarehouseName { get; set; } = "";
    public string? VehiclePlate { get; set; }
    public string? DriverName { get; set; }
    public DispatchListStatus Status { get; set; }
    public string StatusText { get; set; } = "";
    public int CustomerCount { get; set; }
    public int ItemCount { get; set; }
    public decimal TotalQuantity { get; set; }
    public decimal PreparedQuantity { get; set; }
    public string? CreatedByUser { get; set; }
    public string? PreparedByUser { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Computed on each read. For example, Prepared 30 of Total 120 gives 30 / 120 × 100 = 25.0. A
    /// zero or negative total returns 0 instead of dividing.
    /// </summary>
    public double PreparationPercent =>
        TotalQuantity > 0 ? (double)(PreparedQuantity / TotalQuantity * 100m) : 0d;
}

/// <summary>Sevkiyat listesi kalem satırı.</summary>
public class DispatchListItemDto
{
    public int Id { get; set; }
    public string CustomerName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string ProductCode { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal OrderedQuantity { get; set; }
    public decimal PreparedQuantity { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public DispatchItemStatus ItemStatus { get; set; }
    public string StatusText { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public int RouteOrder { get; set; }
}

/// <summary>
/// Listeyi bölme satırı. Kilit gerekçesi olan kalem taşınamaz.
/// </summary>
public class SplitRow : ObservableObject
{
    /// <summary>
    /// Called with this row after MoveQuantity changes, so the owner can refresh selection totals.
    /// </summary>
    private readonly Action<SplitRow>? _degisti;
    private decimal _moveQuantity;

    /// <summary>
    /// A missing related entity falls back to empty text. A missing customer shows a numbered
    /// placeholder built from CustomerId. The lock reason comes from the item status and delivery
    /// note id, and any non-null result makes the row immovable.
    /// </summary>
    public SplitRow(DispatchListItem k, Action<SplitRow>? degisti = null)
    {
        ItemId = k.Id;
        CustomerName = k.Customer?.CompanyName ?? $"Müşteri #{k.CustomerId}";
        BranchName = k.SalesOrder?.CustomerBranch?.CompanyName ?? "";
        OrderNumber = k.SalesOrder?.OrderNumber ?? "";
        ProductCode = k.Product?.ProductCode ?? "";
        ProductName = k.Product?.ProductName ?? "";
        UnitCode = k.Unit?.UnitCode ?? "";
        LotNumber = k.LotNumber;
        PlannedQuantity = k.OrderedQuantity;
        StatusText = k.ItemStatus.GetDescription();
        // Kilit kuralının tek kaynağı Domain'dedir.
        LockReason = DispatchSplitRules.KilitGerekcesi(k.ItemStatus, k.DeliveryNoteId);
        CanMove = LockReason == null;
        _degisti = degisti;
    }

    public int ItemId { get; }
    public string CustomerName { get; }
    public string BranchName { get; }
    public string OrderNumber { get; }
    public string ProductCode { get; }
    public string ProductName { get; }
    public string UnitCode { get; }
    public string? LotNumber { get; }
    public decimal PlannedQuantity { get; }
    public string StatusText { get; }
    public string? LockReason { get; }
    public bool CanMove { get; }

    /// <summary>
    /// Taşınacak miktar: 0 = seçimden çıkar, tam miktar = tüm satır.
    /// Seçilebilir satırlarda 0..planlanan aralığına kırpılır; kilitli
    /// satırlarda her zaman 0.
    /// </summary>
    public decimal MoveQuantity
    {
        get => _moveQuantity;
        set
        {
            // For movable rows the value is clamped into 0..PlannedQuantity, so with 10 planned a
            // request of 15 stores 10 and −2 stores 0. Locked rows always store 0.
            var v = CanMove ? Math.Clamp(value, 0, PlannedQuantity) : 0;
            // SetProperty returns false when the clamped value equals the stored one. In that case
            // neither IsSelected nor the callback is raised.
            if (SetProperty(ref _moveQuantity, v))
            {
                OnPropertyChanged(nameof(IsSelected));
                _degisti?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Derived entirely from MoveQuantity, so selection and quantity can never disagree.
    /// </summary>
    public bool IsSelected
    {
        get => MoveQuantity > 0;
        // Checking moves the whole planned quantity and unchecking moves nothing. On a locked row
        // the setter clamps to 0, so checking it has no effect.
        set => MoveQuantity = value ? PlannedQuantity : 0;
    }
}

/// <summary>
/// Birleştirme adayı sevkiyat listesi satırı. Yalnız aynı depoda,
/// hazırlığa girmemiş ve taşınabilir kalemi olan listeler seçilebilir.
/// </summary>
public class MergeCandidateRow : ObservableObject
{
    /// <summary>
    /// Called with this row after IsSelected changes, so the owner can update the merge selection.
    /// </summary>
    private readonly Action<MergeCandidateRow>? _degisti;
    private bool _isSelected;

    public MergeCandidateRow(
        int id, string no, DateTime tarih, string plaka, DispatchListStatus durum,
        string durumMetni, string depoAdi, int kalem, int tasinabilir, bool farkliDepo,
        Action<MergeCandidateRow>? degisti = null)
    {
        Id = id;
        DispatchNumber = no;
        DispatchDate = tarih;
        VehiclePlate = plaka;
        Status = durum;
        StatusText = durumMetni;
        WarehouseName = depoAdi;
        ItemCount = kalem;
        MovableCount = tasinabilir;
        // Reasons are checked in order: a different warehouse first, then status. A status at or
        // below Loading in the enum's order is mergeable only if it has at least one movable item.
        // A later status is rejected and its status text is quoted. A null reason means the row
        // can be merged.
        LockReason = farkliDepo ? "Farklı depo" :
            (durum <= DispatchListStatus.Loading
                ? (tasinabilir == 0 ? "Taşınabilir kalem yok" : null)
                : $"Hazırlığa girmiş ({durumMetni})");
        CanMerge = LockReason == null;
        _degisti = degisti;
    }

    public int Id { get; }
    public string DispatchNumber { get; }
    public DateTime DispatchDate { get; }
    public string VehiclePlate { get; }
    public DispatchListStatus Status { get; }
    public string StatusText { get; }
    public string WarehouseName { get; }
    public int ItemCount { get; }
    public int MovableCount { get; }
    public string? LockReason { get; }
    public bool CanMerge { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Because value is combined with CanMerge, a blocked row can never become selected.
            // The callback runs only when the stored flag actually flips.
            if (SetProperty(ref _isSelected, CanMerge && value)) _degisti?.Invoke(this);
        }
    }
}

/// <summary>
/// Depo referansı (Id + ad + ana depo bilgisi).
/// </summary>
public class WarehouseLookup
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsMain { get; set; }
    public override string ToString() => Name;
}

/// <summary>Araç seçim satırı.</summary>
public class VehicleLookup
{
    public int Id { get; set; }
    public string Plate { get; set; } = "";
    public string? Type { get; set; }
    /// <summary>
    /// Plate and type are trimmed and joined when both are present, for example "AB 1 — Van". If
    /// only one is present, it is shown alone. If both are blank, the id is shown, as in "#7".
    /// </summary>
    public string Display
    {
        get
        {
            var plaka = (Plate ?? "").Trim();
            var tip = (Type ?? "").Trim();
            if (plaka.Length > 0 && tip.Length > 0) return $"{plaka} — {tip}";
            if (plaka.Length > 0) return plaka;
            if (tip.Length > 0) return tip;
            return $"#{Id}";
        }
    }
}

/// <summary>Şoför seçim satırı.</summary>
public class DriverLookup
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// Sevkiyat havuzu satırı — sunucu satırına ek olarak bu satıra atanan
/// koli sayısını tutar.
/// </summary>
public partial class PoolLineItem : ObservableObject
{
    /// <summary>
    /// The server line this row wraps. Every quantity and case figure below reads through to it, so
    /// only the assigned cases live here.
    /// </summary>
    public DispatchPoolLineDto Kaynak { get; }

    /// <summary>
    /// Atanan koli; 0..planlanabilir koli aralığına çekilir.
    /// </summary>
    [ObservableProperty]
    private int _assignedCases;

    public PoolLineItem(DispatchPoolLineDto dto)
    {
        Kaynak = dto;
        // Writes the backing field directly, which skips the generated setter. No change handler
        // or callback fires while the row is being built.
        _assignedCases = 0;
    }

    public string OrderNumber { get; init; } = "";
    public string MusteriGosterim { get; init; } = "";
    public int SalesOrderDetailId => Kaynak.SalesOrderDetailId;
    public int SalesOrderId => Kaynak.SalesOrderId;
    public int ProductId => Kaynak.ProductId;
    public string ProductCode => Kaynak.ProductCode;
    public string ProductName => Kaynak.ProductName;
    public string UnitCode => Kaynak.UnitCode;
    public decimal OrderedQuantity => Kaynak.OrderedQuantity;
    public decimal ShippedQuantity => Kaynak.ShippedQuantity;
    public decimal PlannedQuantity => Kaynak.PlannedQuantity;
    public decimal PlannableQuantity => Kaynak.PlannableQuantity;
    public int PlannableCases => Kaynak.PlannableCases;
    /// <summary>
    /// A missing or non-positive units-per-case is treated as 1. All case arithmetic then counts
    /// single units, and KoliBilinmiyor reports that fallback.
    /// </summary>
    public int UnitsPerCase => Kaynak.UnitsPerCase is > 0 ? Kaynak.UnitsPerCase!.Value : 1;
    public bool IsPartiallyShipped => Kaynak.IsPartiallyShipped;
    public bool IsPartiallyPlanned => Kaynak.IsPartiallyPlanned;
    public bool KoliBilinmiyor => !(Kaynak.UnitsPerCase is > 0);

    // Düzenleyiciden gelen miktar ve o andaki koli; koli değişmedikçe
    // atanan miktar olarak bu miktar raporlanır.
    private decimal? _duzenlemeMiktari;
    /// <summary>
    /// Paired with _duzenlemeMiktari. AssignedQuantity uses the edited quantity only while the case
    /// count still equals this remembered value.
    /// </summary>
    private int? _duzenlemeKoli;

    /// <summary>
    /// Düzenleyiciden yükle: miktardan türetilen koli (birim koli başına,
    /// yukarı yuvarlanır) atanır ve miktar kayıtlı çift olarak saklanır.
    /// </summary>
    public void DuzenlemedenYukle(decimal miktar)
    {
        // Zero or negative quantities are ignored and leave the current assignment untouched.
        if (miktar <= 0) return;
        // The case count is rounded up and is at least 1. It is capped by PlannableCases when that
        // is positive. For example, 25 units at 12 per case gives Ceiling(2.08) = 3 cases, and
        // with 10 plannable cases 3 is kept.
        var koli = (int)Math.Ceiling(miktar / UnitsPerCase);
        var hedef = Math.Min(Math.Max(koli, 1), PlannableCases > 0 ? PlannableCases : koli);
        // Set before AssignedCases changes, so the change handler already reports the edited
        // quantity rather than cases × units.
        _duzenlemeKoli = hedef;
        _duzenlemeMiktari = miktar;
        var onceki = AssignedCases;
        AssignedCases = hedef;
        // Re-read after the setter, because the change handler may have clamped the count. The
        // remembered pair must match the final value.
        _duzenlemeKoli = AssignedCases;
        OnPropertyChanged(nameof(AssignedQuantity));
        // Assigning an unchanged count does not reach the change handler. The callback is raised
        // here instead, so the owner still sees the new quantity.
        if (AssignedCases == onceki) AtamaDegisti?.Invoke(this);
    }

    // Atanan miktar: düzenleyiciden gelen miktar aynı koli sayısına
    // karşılık geliyorsa o miktar, değilse koli × birim; her durumda
    // planlanabilir miktara kırpılır.
    public decimal AssignedQuantity
    {
        get
        {
            if (AssignedCases <= 0) return 0;
            // Continuing the 3-case example, 25 is reported (capped at PlannableQuantity) instead
            // of the nominal 36. Once the user moves to 4 cases, the pair no longer matches and 48
            // capped is used.
            if (_duzenlemeMiktari is { } dm && _duzenlemeKoli == AssignedCases)
                return Math.Min(dm, PlannableQuantity);
            var nominal = AssignedCases * (decimal)UnitsPerCase;
            return Math.Min(nominal, PlannableQuantity);
        }
    }

    public bool IsAssigned => AssignedCases > 0;
    /// <summary>
    /// True only for a count between 1 and PlannableCases − 1. A full or empty assignment is not
    /// partial.
    /// </summary>
    public bool IsPartialAssignment => AssignedCases > 0 && AssignedCases < PlannableCases;

    public Action<PoolLineItem>? AtamaDegisti { get; set; }

    /// <summary>
    /// Both go through the AssignedCases setter, so clamping, notifications and the callback all
    /// apply.
    /// </summary>
    public void TumunuAl() => AssignedCases = PlannableCases;
    public void Birak() => AssignedCases = 0;

    /// <summary>
    /// Sayaç davranışı: negatif değer 0'a, planlanabilir koliyi aşan değer
    /// planlanabilir koliye çekilir.
    /// </summary>
    partial void OnAssignedCasesChanged(int value)
    {
        // Out-of-range values are corrected by assigning again, which re-enters this handler with
        // the clamped value. The return keeps notifications and the callback to that inner, valid
        // call. For example, 8 with 5 plannable becomes 5 and notifies once.
        if (value < 0)
        {
            AssignedCases = 0;
            return;
        }
        if (value > PlannableCases)
        {
            AssignedCases = PlannableCases;
            return;
        }
        // AssignedQuantity, IsAssigned and IsPartialAssignment are computed, so they need explicit
        // notifications here.
        OnPropertyChanged(nameof(AssignedQuantity));
        OnPropertyChanged(nameof(IsAssigned));
        OnPropertyChanged(nameof(IsPartialAssignment));
        AtamaDegisti?.Invoke(this);
    }
}

/// <summary>
/// Sipariş grubu — sipariş düzeyindeki alanlar kaynak DTO'dan okunur,
/// satırlar ayrı atanabilir.
/// </summary>
public class PoolOrderItem : ObservableObject
{
    public DispatchPoolOrderDto Kaynak { get; }
    public ObservableCollection<PoolLineItem> Lines { get; }

    public PoolOrderItem(DispatchPoolOrderDto dto, Action<PoolLineItem> atamaDegisti)
    {
        Kaynak = dto;
        // Ekranda müşteri adı olarak önce şube, yoksa ana müşteri gösterilir.
        var musteri = string.IsNullOrWhiteSpace(dto.BranchName) ? dto.CustomerName : dto.BranchName;
        // Every line gets the same callback plus the order number and customer text. A line does
        // not hold a reference back to its order.
        Lines = new ObservableCollection<PoolLineItem>(
            dto.Lines.Select(l => new PoolLineItem(l)
            {
                AtamaDegisti = atamaDegisti,
                OrderNumber = dto.OrderNumber,
                MusteriGosterim = musteri,
            }));
    }

    public int OrderId => Kaynak.OrderId;
    public string OrderNumber => Kaynak.OrderNumber;
    public DateTime? RequestedDeliveryDate => Kaynak.RequestedDeliveryDate;
    /// <summary>Ana müşteri adı.</summary>
    public string CustomerName => Kaynak.CustomerName;
    /// <summary>Şube adı; <see cref="DisplayName"/> bunu önceliklendirir.</summary>
    public string BranchName => Kaynak.BranchName;
    /// <summary>
    /// Başlıkta görünen ad — şube varsa şube, yoksa ana müşteri adı.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(BranchName) ? BranchName : CustomerName;
    public string ZoneName => Kaynak.ZoneName;
    public string ZoneKey => Kaynak.ZoneKey;
    // Adres bilgisi şubeye/müşteriye aittir — sipariş değil.
    public string ShippingCity => Kaynak.ShippingCity;
    public string ShippingDistrict => Kaynak.ShippingDistrict;
    public int? CityId => Kaynak.CityId;

    /// <summary>Sevk adresinde il girilmemiş.</summary>
    public bool IlTanimsiz => string.IsNullOrWhiteSpace(ShippingCity);

    /// <summary>Sevk adresinde ilçe girilmemiş.</summary>
    public bool IlceTanimsiz => string.IsNullOrWhiteSpace(ShippingDistrict);

    public string ShippingCityGosterim => IlTanimsiz ? "—" : ShippingCity;
    public string ShippingDistrictGosterim => IlceTanimsiz ? "—" : ShippingDistrict;
    public string IlNotu => IlTanimsiz
        ? "Sevk adresinde İL girilmemiş. Sağ tık ▸ 'Sevk Adresini Düzenle (kart)…' ile doldurun (İl VE ilçe dolmadan ⚠ adres eksik rozeti kalkmaz)."
        : ShippingCity;
    public string IlceNotu => IlceTanimsiz
        ? "Sevk adresinde İLÇE girilmemiş. Sağ tık ▸ 'Sevk Adresini Düzenle (kart)…' ile doldurun (İl VE ilçe dolmadan ⚠ adres eksik rozeti kalkmaz)."
        : ShippingDistrict;
    public int CustomerId => Kaynak.CustomerId;
    public int? CustomerBranchId => Kaynak.CustomerBranchId;
    public int? ShippingAddressId => Kaynak.ShippingAddressId;

    /// <summary>
    /// Siparişe şube / sevk adresi atanmış mı.
    /// </summary>
    public bool SubesiVar => CustomerBranchId is > 0;
    public bool SevkAdresiVar => ShippingAddressId is > 0;
    public string SubeKartiMenuNotu => SubesiVar
        ? "Şube KARTININ kendisini düzenleyin: ad · telefon · teslimat bölgesi · rota sırası. Kart ANA VERİDİR — değişiklik bu şubeye bağlı tüm siparişleri etkiler. Şube kodu, aktiflik ve silme kartın kendi sayfasındadır (Müşteriler ▸ Şubeler)."
        : "Siparişte şube yok — önce 'Şube Düzenle…' ile bir şube atayın (yeni şube kartı Müşteriler ▸ Şubeler sayfasında açılır).";
    public string AdresKartiMenuNotu => SevkAdresiVar
        ? "Siparişin MEVCUT sevk adresinin İÇERİĞİNİ düzeltin (adres satırı · mahalle · İl/İLÇE · posta kodu). Adres kaydı ana veridir: aynı adrese bakan başka AÇIK sipariş varsa içerik yeni bir kayda kopyalanır ve yalnız bu sipariş oraya çevrilir (kaynak adres değişmez)."
        : "Siparişte sevk adresi yok — önce 'Sevk Adresi Düzenle…' ile kayıtlı bir adres seçin (bu pencere yeni adres oluşturmaz).";

    public int LineCount => Kaynak.LineCount;
    public int Cases => Kaynak.Cases;
    public decimal WeightKg => Kaynak.WeightKg;
    public decimal Pallets => Kaynak.Pallets;
    public bool HasUnknownPallet => Kaynak.HasUnknownPallet;

    public bool IsAddressComplete => Kaynak.IsAddressComplete;
    public string MissingAddressFields => Kaynak.MissingAddressFields;

    // Kısmi sevk edilmiş sipariş "KISMİ SEVK" rozetiyle işaretlenir.
    public bool HasPartialShipment => Kaynak.HasPartialShipment;
    public bool HasPartialPlan => Kaynak.HasPartialPlan;

    /// <summary>
    /// One optional decimal place. A "?" is appended when some pallet figures are unknown, so 3
    /// with unknown pallets shows "3?".
    /// </summary>
    public string PalletDisplay => HasUnknownPallet ? $"{Pallets:0.#}?" : $"{Pallets:0.#}";

    /// <summary>
    /// Compares only the date part with today's local date. A delivery requested yesterday is
    /// overdue, and one requested today is not.
    /// </summary>
    public bool IsOverdue => RequestedDeliveryDate is { } tarih && tarih.Date < DateTime.Today;

    /// <summary>
    /// Overdue takes precedence over partial shipment, and DurumRengiAnahtari follows the same
    /// order.
    /// </summary>
    public string DurumMetni => IsOverdue
        ? "GECİKMİŞ"
        : (HasPartialShipment ? "KISMİ SEVK" : "TAM AÇIK");

    public string DurumRengiAnahtari => IsOverdue
        ? "Gecikmis"
        : (HasPartialShipment ? "Kismi" : "Acik");

    public string DurumNotu
    {
        get
        {
            // Both conditions can apply at once, and their notes are joined with spaces. The
            // fully-open note is used only when neither applies.
            var notlar = new List<string>();
            if (IsOverdue) notlar.Add($"Talep edilen teslim tarihi geçmiş ({RequestedDeliveryDate:dd.MM.yyyy}) — öncelikli planlayın.");
            if (HasPartialShipment) notlar.Add("Siparişin bir kısmı zaten sevk edilmiş; listede yalnız KALAN miktar planlanabilir.");
            if (notlar.Count == 0) notlar.Add("Sipariş tamamen açık — hiç sevk edilmemiş ve teslim tarihi gecikmemiş.");
            return string.Join(" ", notlar);
        }
    }

    public int AssignedLineCount => Lines.Count(l => l.IsAssigned);
    public int AtananKoli => Lines.Sum(l => l.AssignedCases);
    /// <summary>
    /// The order's total cases minus the cases assigned across lines, floored at 0.
    /// </summary>
    public int KalanKoli => Math.Max(0, Cases - AtananKoli);

    // Planlanabilir kolisinin tamamı atanmış satır sayısı.
    public int TamAtananSatirSayisi => Lines.Count(l => l.PlannableCases > 0 && l.AssignedCases >= l.PlannableCases);
    /// <summary>
    /// Each line adds its weight in proportion to assigned over plannable cases. For example, 120
    /// kg with 4 of 10 cases adds 48 kg. Lines with unknown weight or no plannable cases are
    /// skipped, which also avoids dividing by zero.
    /// </summary>
    public decimal AtananAgirlikKg =>
        Lines.Where(l => !l.Kaynak.WeightUnknown && l.PlannableCases > 0)
             .Sum(l => l.Kaynak.WeightKg * l.AssignedCases / l.PlannableCases);

    // Kalan palet: paleti bilinen satırların atanan oranı düşülür; bilinmeyen
    // palet varsa "?" ile işaretlenir.
    public string KalanPaletGosterim
    {
        get
        {
            // The same proportional rule as the weight, applied to pallets, with lines of unknown
            // pallets skipped. The result is subtracted from the order's pallet total and floored
            // at 0.
            var atanan = Lines.Where(l => !l.Kaynak.PalletUnknown && l.PlannableCases > 0)
                              .Sum(l => l.Kaynak.Pallets * l.AssignedCases / l.PlannableCases);
            var kalan = Math.Max(0m, Pallets - atanan);
            return HasUnknownPallet ? $"{kalan:0.#}?" : $"{kalan:0.#}";
        }
    }

    // Planlanabilir kolisi olmayan satır hiçbir zaman "atandı" sayılmaz.
    public bool TamamenAtandi => Lines.Count > 0 && Lines.All(l => l.PlannableCases > 0 && l.AssignedCases >= l.PlannableCases);

    /// <summary>
    /// Üç durumlu sipariş checkbox'ı: tüm satırlar tam atanmışsa true,
    /// hiç atanmış satır yoksa false, aksi halde ara durum.
    /// </summary>
    public bool? SelectionState
    {
        get
        {
            // An order without lines reads as unchecked.
            if (Lines.Count == 0) return false;
            // A line counts as full only when it has plannable cases and all of them are assigned.
            // An order containing a line with zero plannable cases can therefore never read as
            // fully checked.
            var zayif = Lines.Count(l => l.AssignedCases >= l.PlannableCases && l.PlannableCases > 0);
            var herhangi = Lines.Any(l => l.IsAssigned);
            if (zayif == Lines.Count) return true;        // tam seçili
            if (!herhangi) return false;                    // hiç seçilmemiş
            return null;                                     // kısmen seçili
        }
    }

    /// <summary>
    /// Lines do not raise these order-level properties themselves. Call this after a line's
    /// assignment changes so bound views re-read them.
    /// </summary>
    public void BildirSecim()
    {
        OnPropertyChanged(nameof(SelectionState));
        OnPropertyChanged(nameof(AssignedLineCount));
        OnPropertyChanged(nameof(KalanKoli));
        OnPropertyChanged(nameof(KalanPaletGosterim));
        OnPropertyChanged(nameof(TamamenAtandi));
    }
}
