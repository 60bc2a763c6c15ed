/*
 * Backs a warehouse barcode screen where a typed or scanned code is matched to a product, that
 * product's on-hand lot stock is totalled, and each scan is logged in a capped history list.
 * Active label templates are loaded once by LoadDataAsync, and a default is picked for the print
 * commands. ProcessBarcodeAsync fills ScannedProduct and StockInfo, and the label, detail and GS1
 * commands read that result, so they only act after a successful scan. Each database step opens
 * its own short-lived context from the factory. Validation reads only ScannedBarcode and writes
 * only LastValidationResult.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Barkod islemleri ViewModel
/// Barkod tarama, GS1-128, barkod yonetimi
/// </summary>
public partial class BarcodeOperationsViewModel : PageViewModel
{
    /// <summary>
    /// Contexts are created per operation from this factory and disposed at the end of each method,
    /// so no tracked state is kept between commands.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private string _scannedBarcode = string.Empty;

    [ObservableProperty]
    private ScannedProductInfo? _scannedProduct;

    [ObservableProperty]
    private bool _isValidBarcode;

    /// <summary>
    /// This must match one of the OperationTypes entries; its only use here is to stamp each
    /// history item.
    /// </summary>
    [ObservableProperty]
    private string _selectedOperationType = "Stok Sorgulama";

    /// <summary>
    /// Newest scans are at index 0, and AddToHistory keeps at most 50 entries.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ScanHistoryItem> _scanHistory = new();

    [ObservableProperty]
    private int _printQuantity = 1;

    [ObservableProperty]
    private LabelTemplate? _selectedLabelTemplate;

    [ObservableProperty]
    private ObservableCollection<LabelTemplate> _labelTemplates = new();

    [ObservableProperty]
    private StockInfoModel? _stockInfo;

    [ObservableProperty]
    private string _gs1LotNumber = string.Empty;

    /// <summary>
    /// Stays null-checked because the user can clear the date; GenerateGs1 refuses to build a code
    /// without it.
    /// </summary>
    [ObservableProperty]
    private DateTime? _gs1ExpiryDate;

    [ObservableProperty]
    private string _lastValidationResult = "Henuz dogrulama yapilmadi";
    public override string RequiredPermissionCode => "WH.BARCODE.VIEW";

    /// <summary>
    /// Choices offered for SelectedOperationType; picking one changes only the label recorded on
    /// later history items.
    /// </summary>
    public string[] OperationTypes { get; } = new[]
    {
        "Stok Sorgulama",
        "Giris Kayit",
        "Cikis Kayit",
        "Transfer",
        "Sayim"
    };

    public BarcodeOperationsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Barkod Islemleri", "Barkod tarama ve etiket yazdirma", "Barcode")
    {
        _contextFactory = contextFactory;
        // This sets the backing field directly, so no change notification fires during
        // construction; the date picker starts six months ahead of today.
        _gs1ExpiryDate = DateTime.Today.AddMonths(6);
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Load label templates
            var templates = await context.Set<LabelTemplate>()
                .Where(t => t.IsActive)
                .OrderBy(t => t.TemplateName)
                .AsNoTracking()
                .ToListAsync();

            // Replacing the whole collection, rather than filling it in place, raises one property
            // change for the bound list.
            LabelTemplates = new ObservableCollection<LabelTemplate>(templates);

            // Select default template
            if (templates.Any())
            {
                // Templates arrive sorted by name, so the first one flagged IsDefault wins,
                // falling back to the alphabetically first. With no active templates, the previous
                // selection is left as it was.
                SelectedLabelTemplate = templates.FirstOrDefault(t => t.IsDefault) ?? templates.First();
            }
        }
        catch (Exception ex)
        {
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ProcessBarcodeAsync()
    {
        // Blank or whitespace-only input stops here with a warning, before IsLoading is touched or
        // any database work starts.
        if (string.IsNullOrWhiteSpace(ScannedBarcode))
        {
            MessageBox.Show("Lutfen bir barkod girin veya tarayin.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Surrounding whitespace from a scanner or paste is removed; this trimmed value is
            // used for the lookups and for the history entry.
            var barcode = ScannedBarcode.Trim();

            // Search in ProductBarcodes
            var productBarcode = await context.Set<ProductBarcode>()
                .Include(pb => pb.Product)
                    .ThenInclude(p => p.Category)
                .FirstOrDefaultAsync(pb => pb.Barcode == barcode);

            Product? product = null;

            // When a ProductBarcode row matches, its product is used as is, even if that product
            // is null, and the GTIN fallback is not tried; a null product then takes the not-found
            // path.
            if (productBarcode != null)
            {
                product = productBarcode.Product;
            }
            else
            {
                // Search by GTIN directly
                product = await context.Products
                    .Include(p => p.Category)
                    .FirstOrDefaultAsync(p => p.GTIN == barcode || p.CaseGTIN == barcode);
            }

            if (product != null)
            {
                // If LoadStockInfoAsync throws below, the catch reports the error, but
                // IsValidBarcode and ScannedProduct stay set and no history entry is added.
                IsValidBarcode = true;
                ScannedProduct = new ScannedProductInfo
                {
                    ProductId = product.Id,
                    ProductCode = product.ProductCode,
                    ProductName = product.ProductName,
                    CategoryName = product.Category?.CategoryName ?? "",
                    GTIN = product.GTIN,
                    NetWeight = product.NetWeight,
                    ShelfLifeDays = product.ShelfLifeDays
                };

                // Load stock information
                await LoadStockInfoAsync(product.Id);

                // Add to history
                AddToHistory(barcode, product.ProductName, true);
            }
            else
            {
                IsValidBarcode = false;
                ScannedProduct = null;
                // Clearing all three keeps the view from showing an earlier product next to a
                // failed scan.
                StockInfo = null;

                // Add to history as not found
                AddToHistory(barcode, "Ürün bulunamadı", false);

                MessageBox.Show($"'{barcode}' barkoduna ait ürün bulunamadı.", "Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            SetError($"Barkod islenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadStockInfoAsync(int productId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Only lots with a positive Quantity are read, so LotCount counts lots that hold stock;
        // lots at zero or below are ignored.
        var lots = await context.Set<InventoryLot>()
            .Where(l => l.ProductId == productId && l.Quantity > 0)
            .AsNoTracking()
            .ToListAsync();

        // Totals are summed in memory over the loaded lots. For example, lots with Quantity 10 and
        // 5 and ReservedQuantity 2 and 0 give TotalQuantity 15 and ReservedQuantity 2. No lots
        // gives all zeros, not null.
        StockInfo = new StockInfoModel
        {
            TotalQuantity = lots.Sum(l => l.Quantity),
            AvailableQuantity = lots.Sum(l => l.AvailableQuantity),
            ReservedQuantity = lots.Sum(l => l.ReservedQuantity),
            LotCount = lots.Count
        };
    }

    private void AddToHistory(string barcode, string productName, bool isValid)
    {
        var historyItem = new ScanHistoryItem
        {
            ScanTime = DateTime.Now,
            Barcode = barcode,
            ProductName = productName,
            OperationType = SelectedOperationType,
            IsValid = isValid
        };

        // Inserting at the front keeps newest-first order for the bound list.
        ScanHistory.Insert(0, historyItem);

        // Keep only last 50 items
        while (ScanHistory.Count > 50)
        {
            ScanHistory.RemoveAt(ScanHistory.Count - 1);
        }
    }

    [RelayCommand]
    private void Clear()
    {
        ScannedBarcode = string.Empty;
        ScannedProduct = null;
        StockInfo = null;
        IsValidBarcode = false;
    }

    [RelayCommand]
    private void ClearHistory()
    {
        ScanHistory.Clear();
    }

    [RelayCommand]
    private void PrintLabel()
    {
        // A label needs a scanned product. The summary falls back to the text Varsayilan when no
        // template is selected, unlike PrintLabels, which requires one.
        if (ScannedProduct == null)
        {
            MessageBox.Show("Lütfen önce bir ürün tarayın.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(
            $"Etiket yazdırma işlemi:\n\n" +
            $"Ürün: {ScannedProduct.ProductName}\n" +
            $"Barkod: {ScannedBarcode}\n" +
            $"Adet: {PrintQuantity}\n" +
            $"Sablon: {SelectedLabelTemplate?.TemplateName ?? "Varsayilan"}",
            "Etiket Yazdirma",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void PrintLabels()
    {
        if (ScannedProduct == null)
        {
            MessageBox.Show("Lütfen önce bir ürün tarayın.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unlike PrintLabel, this path refuses to continue without a chosen template.
        if (SelectedLabelTemplate == null)
        {
            MessageBox.Show("Lutfen bir etiket sablonu secin.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(
            $"Etiket yazdırma işlemi başlatıldı:\n\n" +
            $"Ürün: {ScannedProduct.ProductName}\n" +
            $"Sablon: {SelectedLabelTemplate.TemplateName}\n" +
            $"Adet: {PrintQuantity}",
            "Etiket Yazdirma",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ShowProductDetails()
    {
        // Returns without any message when nothing has been scanned.
        if (ScannedProduct == null) return;

        MessageBox.Show(
            $"Ürün Detayları:\n\n" +
            $"Kod: {ScannedProduct.ProductCode}\n" +
            $"Ad: {ScannedProduct.ProductName}\n" +
            $"Kategori: {ScannedProduct.CategoryName}\n" +
            $"GTIN: {ScannedProduct.GTIN}\n" +
            $"Net Agirlik: {ScannedProduct.NetWeight:N2} kg\n" +
            $"Raf Omru: {ScannedProduct.ShelfLifeDays} gun",
            "Ürün Detayları",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void GenerateGs1()
    {
        if (ScannedProduct == null)
        {
            MessageBox.Show("Lutfen once bir urun tarayin.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(Gs1LotNumber))
        {
            MessageBox.Show("Lutfen lot numarasi girin.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Gs1ExpiryDate == null)
        {
            MessageBox.Show("Lutfen SKT secin.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // GS1-128 format: (01) GTIN + (10) Lot + (17) Expiry
        var gtin = ScannedProduct.GTIN?.PadLeft(14, '0') ?? "00000000000000";
        // The lot is used exactly as entered, untrimmed; only blank input was rejected above.
        var lot = Gs1LotNumber;
        // The date becomes six digits: two-digit year, then month, then day.
        var expiry = Gs1ExpiryDate.Value.ToString("yyMMdd");

        // Application identifiers are written in parentheses in the human-readable style, in the
        // fixed order 01, 10, 17.
        var gs1Barcode = $"(01){gtin}(10){lot}(17){expiry}";

        MessageBox.Show(
            $"GS1-128 Barkod olusturuldu:\n\n" +
            $"{gs1Barcode}\n\n" +
            $"GTIN (01): {gtin}\n" +
            $"Lot (10): {lot}\n" +
            $"SKT (17): {expiry}",
            "GS1-128 Barkod",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ValidateBarcode()
    {
        if (string.IsNullOrWhiteSpace(ScannedBarcode))
        {
            LastValidationResult = "Dogrulanacak barkod yok";
            return;
        }

        var barcode = ScannedBarcode.Trim();

        // EAN-13 validation
        if (barcode.Length == 13 && barcode.All(char.IsDigit))
        {
            var isValid = ValidateEan13Checksum(barcode);
            LastValidationResult = isValid
                ? $"EAN-13 checksum GECERLI\nBarkod: {barcode}"
                : $"EAN-13 checksum HATALI!\nBarkod: {barcode}";
            return;
        }

        // EAN-8 validation
        if (barcode.Length == 8 && barcode.All(char.IsDigit))
        {
            var isValid = ValidateEan8Checksum(barcode);
            LastValidationResult = isValid
                ? $"EAN-8 checksum GECERLI\nBarkod: {barcode}"
                : $"EAN-8 checksum HATALI!\nBarkod: {barcode}";
            return;
        }

        // ITF-14 validation
        if (barcode.Length == 14 && barcode.All(char.IsDigit))
        {
            var isValid = ValidateItf14Checksum(barcode);
            LastValidationResult = isValid
                ? $"ITF-14 checksum GECERLI\nBarkod: {barcode}"
                : $"ITF-14 checksum HATALI!\nBarkod: {barcode}";
            return;
        }

        // The reported length is that of the trimmed text.
        LastValidationResult = $"Bilinmeyen format\nUzunluk: {barcode.Length} karakter";
    }

    private static bool ValidateEan13Checksum(string barcode)
    {
        // Each validator returns false on a wrong length before calling Gs1.Validate; the three
        // differ only in that length check.
        if (barcode.Length != 13) return false;
        return Gs1.Validate(barcode);
    }

    private static bool ValidateEan8Checksum(string barcode)
    {
        if (barcode.Length != 8) return false;
        return Gs1.Validate(barcode);
    }

    private static bool ValidateItf14Checksum(string barcode)
    {
        if (barcode.Length != 14) return false;
        return Gs1.Validate(barcode);
    }
}
