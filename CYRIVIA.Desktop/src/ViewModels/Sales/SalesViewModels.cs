/*
 * View-model and display types for a sales screen. ProductDisplayItem holds one product's pricing,
 * discounts, stock, planned production and food-tracking flags, plus the EntryKoli and EntryAdet
 * amounts the user edits. Relay commands raise or lower those amounts. Partial change hooks
 * recompute PackQuantity from the chosen package option and re-raise TotalEntryQuantity so the
 * combined total stays current. DiscountShortcutGroup, OrderPartyStats and ProductSalesInfo are
 * plain data holders whose computed properties format their values as display text, falling back
 * to dashes or fixed text when there is no data.
 */
using CYRIVIA.Application.DTOs.Production;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    // Ürün gösterimi için özel class (Kategori, Marka + ürün özelliklerini içerir)
    public partial class ProductDisplayItem : ObservableObject
    {
        /// <summary>
        /// Backing field for the hand-written PackQuantity property, so its setter can also notify
        /// TotalEntryQuantity.
        /// </summary>
        private int? _packQuantity;

        /// <summary>
        /// Setting this runs OnSelectedPackageOptionChanged, which copies the option's
        /// UnitsPerPackage into PackQuantity.
        /// </summary>
        [ObservableProperty]
        private CYRIVIA.Application.DTOs.MDM.PackageDefinitionDto _selectedPackageOption;

        /// <summary>
        /// Changes run OnEntryKoliChanged, which re-raises TotalEntryQuantity.
        /// </summary>
        [ObservableProperty]
        private int _entryKoli;

        [ObservableProperty]
        private int _entryAdet;

        /// <summary>
        /// Arama sonucu dropdown'da gösterilecek metin (Ürün Kodu - Ürün Adı)
        /// Bu özellik olmadan ComboBox ürün nesnesini "CYRIVIA.Desktop.ViewModels.Sales.ProductDisplayItem" olarak gösterir.
        /// </summary>
        public string SearchDisplay => ProductCode + " - " + ProductName;

        public int ProductId { get; set; }
        public string ProductCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string CategoryName { get; set; }
        public string BrandName { get; set; }
        public string ImageUrl { get; set; }
        public int? PackQuantity
        {
            get => _packQuantity;
            set
            {
                // SetProperty returns true only when the value actually differs, so
                // TotalEntryQuantity is re-raised only on a real change.
                if (SetProperty(ref _packQuantity, value))
                    OnPropertyChanged(nameof(TotalEntryQuantity));
            }
        }
        public ObservableCollection<CYRIVIA.Application.DTOs.MDM.PackageDefinitionDto> PackageOptions { get; set; } = new();
        /// <summary>
        /// Computed with no notification of its own; it is re-raised only from
        /// OnSelectedPackageOptionChanged, not when PackageOptions is filled.
        /// </summary>
        public bool HasMultiplePackageOptions => PackageOptions.Count > 1;
        public decimal TaxRate { get; set; }
        public int BaseUnitId { get; set; }
        public decimal ListPrice { get; set; }
        public decimal NetPrice { get; set; }
        public List<decimal> Discounts { get; set; } = new();
        /// <summary>
        /// ElementAtOrDefault gives 0 past the end of the list, so with Discounts [10, 5] Discount1
        /// is 10, Discount2 is 5 and Discount3 to Discount5 are 0.
        /// </summary>
        public decimal Discount1 => Discounts.ElementAtOrDefault(0);
        public decimal Discount2 => Discounts.ElementAtOrDefault(1);
        public decimal Discount3 => Discounts.ElementAtOrDefault(2);
        public decimal Discount4 => Discounts.ElementAtOrDefault(3);
        public decimal Discount5 => Discounts.ElementAtOrDefault(4);
        public decimal TotalDiscountPercentage { get; set; }
        public string DiscountSource { get; set; } = string.Empty; // "Product", "Category", "General"
        /// <summary>
        /// An empty or unrecognised DiscountSource maps to an empty label.
        /// </summary>
        public string DiscountSourceDisplay => DiscountSource switch
        {
            "Product" => "Ürün Özel",
            "Category" => "Kategori",
            "General" => "Genel",
            _ => ""
        };
        public bool HasDiscount => TotalDiscountPercentage > 0;
        public bool IsAssignedProduct { get; set; } // Kullanıcıya atanmış ürün mü?

        // Gramaj ve Ambalaj Bilgileri
        public decimal? NetWeight { get; set; }       // Net gramaj (gram)
        public decimal? GrossWeight { get; set; }     // Toplam ağırlık (gram)

        // ═══════════════════════════════════════════════════════════════════════
        // GIDA ÜRETİM TAKİP ÖZELLİKLERİ
        // ═══════════════════════════════════════════════════════════════════════
        public bool RequiresLotTracking { get; set; }              // LOT numarası zorunlu
        public bool RequiresExpiryDate { get; set; }               // SKT takibi yapılır
        public int? ShelfLifeDays { get; set; }                    // Standart raf ömrü (gün)
        public string GTIN { get; set; }                           // GTIN/EAN barkod numarası
        public bool RequiresTemperatureControl { get; set; }       // Soğuk zincir ürünü
        public decimal? MinTemperature { get; set; }               // Minimum depolama sıcaklığı (°C)
        public decimal? MaxTemperature { get; set; }               // Maksimum depolama sıcaklığı (°C)

        // Stok ve Üretim Bilgileri
        public decimal StockQuantity { get; set; }        // Mevcut stok
        public decimal PlannedProductionQty { get; set; } // Bekleyen üretim miktarı
        public DateTime? NearestProductionDate { get; set; } // En yakın üretim tarihi

        /// <summary>
        /// Toplam Kullanılabilir = Stok + Plan
        /// </summary>
        public decimal TotalAvailable => StockQuantity + PlannedProductionQty;

        /// <summary>
        /// Stok gösterimi - pozitif ise miktar, değilse "-"
        /// </summary>
        public string StockDisplay
        {
            get
            {
                // Zero or negative stock both show "-"; N0 rounds to a whole number in the current
                // culture's format.
                if (StockQuantity > 0)
                    return $"{StockQuantity:N0}";
                return "-";
            }
        }

        /// <summary>
        /// Bekleyen üretim var mı?
        /// </summary>
        public bool HasPlannedProduction => PlannedProductionQty > 0;

        /// <summary>
        /// Üretim gösterimi (miktar + tarih) veya "-"
        /// </summary>
        public string ProductionDisplay
        {
            get
            {
                // If NearestProductionDate is null, interpolation inserts nothing, so 500 planned
                // units shows as "500 ()".
                if (PlannedProductionQty > 0)
                    return $"{PlannedProductionQty:N0} ({NearestProductionDate:dd.MM})";
                return "-";
            }
        }

        /// <summary>
        /// Toplam giris miktari (koli + adet, ayni birimde birlestirilmis)
        /// </summary>
        public string TotalEntryQuantity
        {
            get
            {
                // A null PackQuantity counts as 1 unit per package. Example: EntryKoli 3,
                // PackQuantity 12 and EntryAdet 5 give 3*12+5 = 41, shown as "=41". A total of 0
                // shows an empty string.
                int total = EntryKoli * (PackQuantity ?? 1) + EntryAdet;
                return total > 0 ? $"={total}" : "";
            }
        }

        /// <summary>
        /// null! only silences the nullable warning; the property holds null until a caller assigns
        /// it.
        /// </summary>
        public Domain.Entities.MDM.Product Product { get; set; } = null!;

        // ===== Koli/Adet Artir/Azalt Commands =====
        [RelayCommand]
        private void IncrementKoli() => EntryKoli++;

        [RelayCommand]
        private void DecrementKoli() { if (EntryKoli > 0) EntryKoli--; }

        [RelayCommand]
        private void IncrementAdet() => EntryAdet++;

        /// <summary>
        /// Same zero floor as DecrementKoli, applied to EntryAdet.
        /// </summary>
        [RelayCommand]
        private void DecrementAdet() { if (EntryAdet > 0) EntryAdet--; }

        // ===== PropertyChanged Notifications =====
        partial void OnSelectedPackageOptionChanged(CYRIVIA.Application.DTOs.MDM.PackageDefinitionDto value)
        {
            // A null option, or one with zero or negative UnitsPerPackage, leaves PackQuantity
            // unchanged. Otherwise the value is cast to int, and setting PackQuantity re-raises
            // TotalEntryQuantity through its setter.
            if (value != null && value.UnitsPerPackage > 0)
                PackQuantity = (int)value.UnitsPerPackage;
            // Gives bindings a point to re-read HasMultiplePackageOptions after an option is
            // chosen.
            OnPropertyChanged(nameof(HasMultiplePackageOptions));
        }
        partial void OnEntryKoliChanged(int value) => OnPropertyChanged(nameof(TotalEntryQuantity));
        partial void OnEntryAdetChanged(int value) => OnPropertyChanged(nameof(TotalEntryQuantity));
    }

    // Ürün İndirim Kısayolları (Kategori/Marka grupları)
    public class DiscountShortcutGroup
    {
        public string GroupName { get; set; } = string.Empty;
        public string GroupIcon { get; set; } = "Tag";
        public int ProductCount { get; set; }
        /// <summary>
        /// ProductCount is set independently, and DisplayText uses it rather than ProductIds.Count.
        /// </summary>
        public List<int> ProductIds { get; set; } = new(); // Gruba ait ürün ID'leri
        /// <summary>
        /// A group named "Süt" with ProductCount 12 shows "Süt (12)".
        /// </summary>
        public string DisplayText => $"{GroupName} ({ProductCount})";
    }

    // ========== Sipariş Geçmiş İstatistikleri ==========
    public class OrderPartyStats
    {
        public DateTime? LastOrderDate { get; set; }
        public decimal LastOrderTotal { get; set; }
        public int YearOrderCount { get; set; }
        public decimal YearOrderTotal { get; set; }
        public int TotalOrderCount { get; set; }
        /// <summary>
        /// Without a date the text is "—" even if LastOrderTotal is non-zero.
        /// </summary>
        public string LastOrderText => LastOrderDate.HasValue
            ? $"{LastOrderDate:dd.MM.yyyy} — {LastOrderTotal:N0} ₺"
            : "—";
        /// <summary>
        /// Depends on YearOrderCount alone; a count of 0 shows "—" whatever YearOrderTotal holds.
        /// </summary>
        public string YearText => YearOrderCount > 0
            ? $"{YearOrderCount} sipariş — {YearOrderTotal:N0} ₺"
            : "—";
    }

    // ========== Ürün Satış Geçmişi ==========
    public class ProductSalesInfo
    {
        public string ProductName { get; set; } = "";
        public DateTime? LastSaleDate { get; set; }
        public decimal LastUnitPrice { get; set; }
        public decimal LastDiscountPct { get; set; }
        public decimal LastQuantity { get; set; }
        public decimal Last3MonthQty { get; set; }
        /// <summary>
        /// Whether there is history is judged only by LastSaleDate being set; the quantity and
        /// price fields are ignored.
        /// </summary>
        public bool HasHistory => LastSaleDate.HasValue;
        public string LastSaleText => LastSaleDate.HasValue
            ? $"{LastSaleDate:dd.MM.yyyy} — {LastQuantity:N0} adet"
            : "İlk kez satılıyor";
        public string LastPriceText
        {
            get
            {
                if (!LastSaleDate.HasValue)
                    return "—";
                // The "0.##" format drops trailing zeros, so a discount of 12.50 prints as "%12.5"
                // and 10 prints as "%10".
                return LastDiscountPct > 0
                    ? $"{LastUnitPrice:N2} ₺ (isk. %{LastDiscountPct:0.##})"
                    : $"{LastUnitPrice:N2} ₺";
            }
        }
        /// <summary>
        /// Zero or negative quantities both show "—".
        /// </summary>
        public string Last3MonthText => Last3MonthQty > 0
            ? $"{Last3MonthQty:N0} adet"
            : "—";
    }
}
