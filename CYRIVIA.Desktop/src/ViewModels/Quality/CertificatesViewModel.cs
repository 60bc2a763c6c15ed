/*
 * Drives a certificate management page: it loads active certificates with their products,
 * documents and parties through short-lived database contexts, applies the page's filters and
 * fills the header counters. Selecting a certificate fills the Documents and
 * SelectedCertificateProducts lists. Editing works on a detached copy (EditingCertificate plus
 * EditingCertificateProducts and EditingDocuments) that reaches the database only in
 * SaveCertificateAsync. Saving a new record writes it once to obtain its Id, then reconciles
 * product links, copies newly picked files into a per-certificate folder and saves again. After
 * they succeed, the save, status, renew and delete commands rebuild the lists from the database
 * through LoadDataAsync.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CYRIVIA.Desktop.ViewModels.Quality
{
    /// <summary>
    /// Sertifika Yönetimi ViewModel
    /// </summary>
    public partial class CertificatesViewModel : PageViewModel
    {
        /// <summary>
        /// Each operation creates and disposes its own context from this factory, so no entity
        /// stays tracked between commands, and the lists hold detached AsNoTracking instances.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        /// <summary>
        /// Permission code this page reports to its base type.
        /// </summary>
        public override string RequiredPermissionCode => "QC.CERTIFICATES.VIEW";

        #region Observable Properties

        /// <summary>
        /// Replaced as a whole on each LoadCertificatesAsync rather than edited in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Certificate> _certificates = new();

        /// <summary>
        /// Changing this runs OnSelectedCertificateChanged. The edit, delete, status, renew and
        /// document-delete commands act on it and return at once when it is null.
        /// </summary>
        [ObservableProperty]
        private Certificate? _selectedCertificate;

        [ObservableProperty]
        private ObservableCollection<CertificateDocument> _documents = new();

        [ObservableProperty]
        private ObservableCollection<CertificateProduct> _selectedCertificateProducts = new();

        /// <summary>
        /// Set by NewCertificate and EditCertificateAsync. Cleared by CancelEdit and by a save that
        /// passes validation and completes.
        /// </summary>
        [ObservableProperty]
        private bool _isEditing = false;

        /// <summary>
        /// A working copy that is never the instance held in Certificates, so unsaved edits do not
        /// show in the list.
        /// </summary>
        [ObservableProperty]
        private Certificate _editingCertificate = new();

        [ObservableProperty]
        private ObservableCollection<CertificateProduct> _editingCertificateProducts = new();

        [ObservableProperty]
        private ObservableCollection<CertificateDocument> _editingDocuments = new();

        /// <summary>
        /// Chooses between the insert and update paths in SaveCertificateAsync and picks its
        /// success message.
        /// </summary>
        [ObservableProperty]
        private bool _isNewRecord = false;

        /// <summary>
        /// Read only when a load runs, so typing filters nothing until ApplyFiltersAsync or another
        /// reload.
        /// </summary>
        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Active products ordered by code, reloaded on each LoadDataAsync. AvailableProducts is
        /// derived from this list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Product> _products = new();

        /// <summary>
        /// Products minus those already linked to the certificate being edited, recomputed by
        /// UpdateAvailableProducts.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Product> _availableProducts = new();

        [ObservableProperty]
        private Product? _selectedProductToAdd;

        [ObservableProperty]
        private string? _productNoteToAdd;

        [ObservableProperty]
        private CertificateType? _selectedType;

        [ObservableProperty]
        private CertificateStatus? _selectedStatus;

        /// <summary>
        /// When true, only certificates whose expiry falls between today and 30 days ahead are
        /// listed.
        /// </summary>
        [ObservableProperty]
        private bool _showExpiringSoon = false;

        /// <summary>
        /// Set from outside through SetProductFilter. Besides narrowing the list, it seeds every
        /// new certificate with this product in NewCertificate.
        /// </summary>
        [ObservableProperty]
        private Product? _filterProduct;

        // İstatistikler
        [ObservableProperty]
        private int _totalCertificates;

        [ObservableProperty]
        private int _activeCount;

        [ObservableProperty]
        private int _expiredCount;

        /// <summary>
        /// Uses the same inclusive 30-day window as the ShowExpiringSoon filter.
        /// </summary>
        [ObservableProperty]
        private int _expiringSoonCount;

        [ObservableProperty]
        private int _draftCount;

        #endregion

        /// <summary>
        /// Enum.GetValues runs on each read, returning a fresh array of every enum value for the
        /// selectors.
        /// </summary>
        public Array TypeOptions => Enum.GetValues(typeof(CertificateType));
        public Array StatusOptions => Enum.GetValues(typeof(CertificateStatus));

        /// <summary>
        /// Also a new array per read. AddDocumentToEditing gives each picked file the first entry,
        /// "Orijinal", as its type.
        /// </summary>
        public string[] DocumentTypeOptions => new[]
        {
            "Orijinal", "Kopya", "Ek Döküman", "Türkçe Çeviri", "İngilizce Çeviri"
        };
        /// <summary>
        /// Lies in the per-user local application data folder. SaveDocumentsAsync adds one
        /// subfolder per certificate Id under it.
        /// </summary>
        private static string DocumentsBasePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CYRIVIA", "CertificateDocuments");

        public CertificatesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("Kalite Sertifikaları", "Ürün ve satıcı sertifikalarını yönetin", "Certificate")
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Seçili sertifika değişince dökümanları ve ürünleri güncelle
        /// </summary>
        partial void OnSelectedCertificateChanged(Certificate? value)
        {
            // The ObservableCollection constructor copies the entity's lists, so later changes to
            // Documents or SelectedCertificateProducts leave the certificate's own navigation
            // collections as loaded.
            if (value != null)
            {
                Documents = new ObservableCollection<CertificateDocument>(value.Documents);
                SelectedCertificateProducts = new ObservableCollection<CertificateProduct>(value.CertificateProducts);
                return;
            }

            // On deselect the existing collections are emptied in place instead of being replaced.
            Documents.Clear();
            SelectedCertificateProducts.Clear();
        }

        /// <summary>
        /// Dışarıdan ürün filtresi ayarla ve verileri yükle
        /// </summary>
        public async Task SetProductFilter(Product product)
        {
            // LoadCertificatesAsync reads the filter, so it must be set before the reload.
            FilterProduct = product;
            await LoadDataAsync();
        }

        /// <summary>
        /// Ürün filtresini temizle
        /// </summary>
        [RelayCommand]
        public async Task ClearProductFilterAsync()
        {
            FilterProduct = null;
            await LoadDataAsync();
        }

        #region Load Methods

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                // One context serves products, certificates and statistics in turn. A failure in
                // any step skips the steps after it and is shown through SetError, while results
                // already assigned stay on screen.
                IsLoading = true;
                ClearError();
                SuccessMessage = null;
                
                await using var context = await _contextFactory.CreateDbContextAsync();
                
                // Ürünleri yükle (ComboBox için)
                var products = await context.Products
                    .Where(p => p.IsActive)
                    .OrderBy(p => p.ProductCode)
                    .AsNoTracking()
                    .ToListAsync();
                // Loaded before the certificates. UpdateAvailableProducts filters from this list
                // when an edit starts.
                Products = new ObservableCollection<Product>(products);
                
                // Sertifikaları yükle
                await LoadCertificatesAsync(context);
                
                // İstatistikleri yükle
                await LoadStatisticsAsync(context);
            }
            catch (Exception ex)
            {
                SetError($"Veriler yüklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadCertificatesAsync(CyriviaDbContext context)
        {
            // Filtered Includes load only active documents and active product links, each link
            // with its Product, so the detail lists built from them show active rows only.
            var query = context.Certificates
                .Include(c => c.Product)
                .Include(c => c.SupplierCompany)
                .Include(c => c.CustomerCompany)
                .Include(c => c.Documents.Where(d => d.IsActive))
                .Include(c => c.CertificateProducts.Where(cp => cp.IsActive))
                    .ThenInclude(cp => cp.Product)
                .Where(c => c.IsActive)
                .AsQueryable();

            // Ürün filtresi (Ürün MDM sayfasından gelen)
            if (FilterProduct != null)
            {
                // Copied into a local so the query captures a plain Id. A certificate matches if
                // it has an active link to this product, if its own ProductId equals it, or if it
                // is generic (no Product and no active links). Example for product 7: a
                // certificate linked to 7, one with ProductId 7 and a generic one all match; one
                // linked only to product 8 does not.
                var filterId = FilterProduct.Id;
                // FilterProduct'a bağlı sertifikalar + jenerik olanlar gösterilsin
                query = query.Where(c => 
                    c.CertificateProducts.Any(cp => cp.ProductId == filterId && cp.IsActive) ||
                    (c.Product == null && !c.CertificateProducts.Any(cp => cp.IsActive)) ||
                    (c.ProductId == filterId)
                );
            }

            // Serbest metin arama (filtre Uygula'ya basıldığında)
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both sides are lowered so the match ignores case. Example: search text "iso"
                // finds certificate number "ISO-100" or a name containing "Iso".
                var searchTerm = SearchText.ToLower();
                query = query.Where(c => 
                    c.CertificateNumber.ToLower().Contains(searchTerm) ||
                    c.Name.ToLower().Contains(searchTerm));
            }

            // Tür filtresi
            if (SelectedType.HasValue)
            {
                // The HasValue check ensures SelectedType holds a value when this filter is added.
                query = query.Where(c => c.Type == SelectedType.Value);
            }

            // Durum filtresi
            if (SelectedStatus.HasValue)
            {
                query = query.Where(c => c.Status == SelectedStatus.Value);
            }

            // Süresi yakın olanlar
            if (ShowExpiringSoon)
            {
                // Both ends of the window count. With the 30-day horizon, a certificate expiring
                // today or exactly 30 days from today is shown; one that expired yesterday, or
                // expires in 31 days, is not.
                var soon = DateTime.Today.AddDays(30);
                query = query.Where(c => 
                    c.ExpiryDate.HasValue && 
                    c.ExpiryDate.Value <= soon && 
                    c.ExpiryDate.Value >= DateTime.Today);
            }

            // Newest issue date first.
            var certificates = await query
                .OrderByDescending(c => c.IssueDate)
                .AsNoTracking()
                .ToListAsync();

            Certificates = new ObservableCollection<Certificate>(certificates);
        }

        private async Task LoadStatisticsAsync(CyriviaDbContext context)
        {
            // Statistics cover every active certificate and ignore all page filters, so the
            // counters stay put while the list narrows. Kept as an IQueryable so each CountAsync
            // below becomes its own database count.
            var allCerts = context.Certificates.Where(c => c.IsActive);
            var today = DateTime.Today;
            var soon = today.AddDays(30);

            TotalCertificates = await allCerts.CountAsync();
            ActiveCount = await allCerts.CountAsync(c => c.Status == CertificateStatus.Active);
            // A certificate counts as expired either by status or because its expiry date has
            // passed, whatever its status. An Active certificate whose date passed yesterday
            // therefore appears in both ActiveCount and ExpiredCount.
            ExpiredCount = await allCerts.CountAsync(c => c.Status == CertificateStatus.Expired || 
                (c.ExpiryDate.HasValue && c.ExpiryDate.Value < today));
            ExpiringSoonCount = await allCerts.CountAsync(c => c.ExpiryDate.HasValue && 
                c.ExpiryDate.Value <= soon && c.ExpiryDate.Value >= today);
            DraftCount = await allCerts.CountAsync(c => c.Status == CertificateStatus.Draft);
        }

        [RelayCommand]
        public async Task ApplyFiltersAsync()
        {
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task ClearFiltersAsync()
        {
            // FilterProduct is left as it is; only ClearProductFilterAsync resets it.
            SelectedType = null;
            SelectedStatus = null;
            ShowExpiringSoon = false;
            SearchText = string.Empty;
            await LoadDataAsync();
        }

        #endregion

        #region Available Items Helpers

        /// <summary>
        /// Excludes every product already in EditingCertificateProducts and the certificate's own
        /// ProductId. Example: Products {1, 2, 3}, links {2} and ProductId 3 leave {1}. Must rerun
        /// after any change to the links.
        /// </summary>
        private void UpdateAvailableProducts()
        {
            var usedProductIds = EditingCertificateProducts.Select(cp => cp.ProductId).ToHashSet();
            if (EditingCertificate.ProductId.HasValue)
                usedProductIds.Add(EditingCertificate.ProductId.Value);
                
            AvailableProducts = new ObservableCollection<Product>(
                Products.Where(p => !usedProductIds.Contains(p.Id)));
        }

        [RelayCommand]
        public void AddProductToCertificate()
        {
            // Returns without change when nothing is selected or the product is already linked, so
            // this path never adds a ProductId twice.
            if (SelectedProductToAdd == null) return;
            
            // Zaten bu ürün sertifikaya eklenmiş mi?
            if (EditingCertificateProducts.Any(cp => cp.ProductId == SelectedProductToAdd.Id))
                return;
                
            // Product is set along with ProductId so the row has its navigation before it is
            // saved. SaveCertificateProductsAsync later copies only ProductId and Notes into a
            // fresh entity.
            var certProduct = new CertificateProduct
            {
                ProductId = SelectedProductToAdd.Id,
                Product = SelectedProductToAdd,
                Notes = ProductNoteToAdd,
                AddedDate = DateTime.Now,
                IsActive = true
            };
            
            EditingCertificateProducts.Add(certProduct);
            // Clears the inputs, ready for the next pick.
            SelectedProductToAdd = null;
            ProductNoteToAdd = null;
            UpdateAvailableProducts();
        }

        [RelayCommand]
        public void RemoveProductFromCertificate(CertificateProduct? certProduct)
        {
            if (certProduct == null) return;
            // Only the working list changes. The stored link is flagged deleted when the
            // certificate is saved.
            EditingCertificateProducts.Remove(certProduct);
            UpdateAvailableProducts();
        }



        #endregion

        #region CRUD Commands

        [RelayCommand]
        public void NewCertificate()
        {
            // One timestamp feeds both parts of the generated number, in the form
            // CERT-yyyyMMdd-HHmmss.
            var now = DateTime.Now;

            // ExpiryDate stays empty so SaveCertificateAsync can derive it from IssueDate and
            // ValidityMonths.
            EditingCertificate = new Certificate
            {
                CertificateNumber = $"CERT-{now:yyyyMMdd}-{now:HHmmss}",
                IssueDate = DateTime.Today,
                Type = CertificateType.CoC,
                Status = CertificateStatus.Draft,
                ValidityMonths = 12,
                RequiresRenewal = true,
                RenewalReminderDays = 30,
                IsActive = true,
            };

            EditingCertificateProducts.Clear();
            EditingDocuments.Clear();

            // Önceki ürün filtresinden geliyorsak, ürünü otomatik olarak ekle
            if (FilterProduct != null)
            {
                // When the page is filtered to a product, the new certificate starts linked to it,
                // so the filter will show it after the reload.
                EditingCertificateProducts.Add(new CertificateProduct
                {
                    ProductId = FilterProduct.Id,
                    Product = FilterProduct,
                    AddedDate = DateTime.Now,
                    IsActive = true,
                });
            }

            // Runs after the links are set, so the filter product drops out of the pick list.
            UpdateAvailableProducts();
            IsNewRecord = true;
            IsEditing = true;
        }

        [RelayCommand]
        public async Task EditCertificateAsync()
        {
            if (SelectedCertificate == null) return;

            // A field-by-field copy instead of the selected entity, so cancelling leaves the list
            // item untouched. CreatedDate and the renewal fields are not among the copied fields.
            EditingCertificate = new Certificate
            {
                Id = SelectedCertificate.Id,
                CertificateNumber = SelectedCertificate.CertificateNumber,
                Name = SelectedCertificate.Name,
                Description = SelectedCertificate.Description,
                Type = SelectedCertificate.Type,
                Status = SelectedCertificate.Status,
                IssueDate = SelectedCertificate.IssueDate,
                ExpiryDate = SelectedCertificate.ExpiryDate,
                ValidityMonths = SelectedCertificate.ValidityMonths,
                ProductId = SelectedCertificate.ProductId,
                SupplierId = SelectedCertificate.SupplierId,
                CustomerId = SelectedCertificate.CustomerId,
                InspectionOrderId = SelectedCertificate.InspectionOrderId,
                IssuingAuthority = SelectedCertificate.IssuingAuthority,
                AccreditationNumber = SelectedCertificate.AccreditationNumber,
                ReferenceNumber = SelectedCertificate.ReferenceNumber,
                StandardVersion = SelectedCertificate.StandardVersion,
                Scope = SelectedCertificate.Scope,
                RequiresRenewal = SelectedCertificate.RequiresRenewal,
                RenewalReminderDays = SelectedCertificate.RenewalReminderDays,
                Notes = SelectedCertificate.Notes,
                IsActive = SelectedCertificate.IsActive,
            };

            // Sertifika ürünlerini yükle
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Links and documents are read again from the database, active rows only, instead of
            // reusing the ones loaded with the list item.
            var certProducts = await context.CertificateProducts
                .Include(cp => cp.Product)
                .Where(cp => cp.CertificateId == SelectedCertificate.Id && cp.IsActive)
                .AsNoTracking()
                .ToListAsync();
            EditingCertificateProducts = new ObservableCollection<CertificateProduct>(certProducts);

            // Dökümanları yükle
            var docs = await context.CertificateDocuments
                .Where(cd => cd.CertificateId == SelectedCertificate.Id && cd.IsActive)
                .AsNoTracking()
                .ToListAsync();
            EditingDocuments = new ObservableCollection<CertificateDocument>(docs);

            UpdateAvailableProducts();
            IsNewRecord = false;
            IsEditing = true;
        }

        [RelayCommand]
        public async Task SaveCertificateAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // Validation runs before any context is created. Each failure returns with its
                // message, and the finally block still clears IsLoading.
                if (string.IsNullOrWhiteSpace(EditingCertificate.CertificateNumber))
                {
                    SetError("Sertifika numarası zorunludur");
                    return;
                }

                if (string.IsNullOrWhiteSpace(EditingCertificate.Name))
                {
                    SetError("Sertifika adı zorunludur");
                    return;
                }

                await using var context = await _contextFactory.CreateDbContextAsync();

                int certificateId;
                if (IsNewRecord)
                {
                    EditingCertificate.CreatedDate = DateTime.Now;
                    
                    // Otomatik son kullanma tarihi hesapla
                    if (EditingCertificate.ValidityMonths.HasValue && !EditingCertificate.ExpiryDate.HasValue)
                    {
                        // Applies only when no expiry was entered. Example: ValidityMonths 12
                        // gives the same day one year after IssueDate. AddMonths moves to the last
                        // day of the month when that day does not exist.
                        EditingCertificate.ExpiryDate = EditingCertificate.IssueDate
                            .AddMonths(EditingCertificate.ValidityMonths.Value);
                    }
                    
                    context.Certificates.Add(EditingCertificate);
                    // This first save yields the generated Id, which the product links and the
                    // document folder both need.
                    await context.SaveChangesAsync();
                    certificateId = EditingCertificate.Id;
                }
                else
                {
                    // Copies the editable fields onto the tracked row. CertificateNumber is not
                    // among them, so the number stays as first saved.
                    var existing = await context.Certificates.FindAsync(EditingCertificate.Id);
                    if (existing != null)
                    {
                        existing.Name = EditingCertificate.Name;
                        existing.Description = EditingCertificate.Description;
                        existing.Type = EditingCertificate.Type;
                        existing.Status = EditingCertificate.Status;
                        existing.IssueDate = EditingCertificate.IssueDate;
                        existing.ExpiryDate = EditingCertificate.ExpiryDate;
                        existing.ValidityMonths = EditingCertificate.ValidityMonths;
                        existing.ProductId = EditingCertificate.ProductId;
                        existing.SupplierId = EditingCertificate.SupplierId;
                        existing.CustomerId = EditingCertificate.CustomerId;
                        existing.InspectionOrderId = EditingCertificate.InspectionOrderId;
                        existing.IssuingAuthority = EditingCertificate.IssuingAuthority;
                        existing.AccreditationNumber = EditingCertificate.AccreditationNumber;
                        existing.ReferenceNumber = EditingCertificate.ReferenceNumber;
                        existing.StandardVersion = EditingCertificate.StandardVersion;
                        existing.Scope = EditingCertificate.Scope;
                        existing.RequiresRenewal = EditingCertificate.RequiresRenewal;
                        existing.RenewalReminderDays = EditingCertificate.RenewalReminderDays;
                        existing.Notes = EditingCertificate.Notes;
                        existing.IsActive = EditingCertificate.IsActive;
                        existing.ModifiedDate = DateTime.Now;
                    }
                    certificateId = EditingCertificate.Id;
                }

                // Sertifika-Ürün ilişkilerini kaydet
                await SaveCertificateProductsAsync(context, certificateId);

                // Dosyaları kaydet
                await SaveDocumentsAsync(context, certificateId);

                // The second save commits link changes and new document rows together. For an
                // update it is the only save, covering the field changes as well.
                await context.SaveChangesAsync();
                SuccessMessage = IsNewRecord ? "Sertifika oluşturuldu" : "Sertifika güncellendi";
                IsEditing = false;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kayıt hatası: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Reads every link for the certificate, inactive ones included, so a product removed
        /// earlier and added again is reactivated instead of inserted twice. Example: stored {A, B
        /// inactive} and working list {B, C} give A flagged deleted, B reactivated with its notes
        /// updated, and C inserted.
        /// </summary>
        private async Task SaveCertificateProductsAsync(CyriviaDbContext context, int certificateId)
        {
            var existingCertProducts = await context.CertificateProducts
                .Where(cp => cp.CertificateId == certificateId)
                .ToListAsync();

            var newProductIds = EditingCertificateProducts.Select(cp => cp.ProductId).ToHashSet();
            var existingProductIds = existingCertProducts.Select(cp => cp.ProductId).ToHashSet();

            // Silinen ürünleri pasife al
            foreach (var existing in existingCertProducts)
            {
                if (!newProductIds.Contains(existing.ProductId))
                {
                    existing.IsDeleted = true;
                    existing.IsActive = false;
                }
            }

            // Yeni ürünleri ekle
            foreach (var newProduct in EditingCertificateProducts)
            {
                if (!existingProductIds.Contains(newProduct.ProductId))
                {
                    // A fresh entity carrying only keys and notes. The detached Product from the
                    // working item is left out, so it is not brought into this context.
                    context.CertificateProducts.Add(new CertificateProduct
                    {
                        CertificateId = certificateId,
                        ProductId = newProduct.ProductId,
                        Notes = newProduct.Notes,
                        AddedDate = DateTime.Now,
                        IsActive = true,
                    });
                }
                else
                {
                    // Mevcut olanı güncelle
                    var existing = existingCertProducts.FirstOrDefault(ep => ep.ProductId == newProduct.ProductId);
                    if (existing != null)
                    {
                        existing.Notes = newProduct.Notes;
                        existing.IsActive = true;
                        existing.IsDeleted = false;
                    }
                }
            }
        }

        [RelayCommand]
        public void CancelEdit()
        {
            IsEditing = false;
            // Nothing was written to the database while editing, so resetting the copy and
            // emptying both working lists is all that is needed.
            EditingCertificate = new Certificate();
            EditingCertificateProducts.Clear();
            EditingDocuments.Clear();
        }

        [RelayCommand]
        public async Task DeleteCertificateAsync()
        {
            if (SelectedCertificate == null) return;

            // Blocks on a modal Yes/No box; any answer other than Yes leaves the certificate
            // untouched.
            var result = MessageBox.Show(
                $"{SelectedCertificate.CertificateNumber} numaralı sertifikayı silmek istediğinize emin misiniz?",
                "Silme Onayı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                // Only IsDeleted is set; the row stays in the table.
                var certificate = await context.Certificates.FindAsync(SelectedCertificate.Id);
                        if (certificate != null)
                {
                    certificate.IsDeleted = true;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "Sertifika silindi";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Silme hatası: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task ActivateCertificateAsync()
        {
            // Each status command checks SelectedCertificate first because UpdateStatusAsync
            // dereferences it with the null-forgiving operator.
            if (SelectedCertificate == null) return;
            await UpdateStatusAsync(CertificateStatus.Active, "Sertifika aktif edildi");
        }

        [RelayCommand]
        public async Task SuspendCertificateAsync()
        {
            if (SelectedCertificate == null) return;
            await UpdateStatusAsync(CertificateStatus.Suspended, "Sertifika askıya alındı");
        }

        [RelayCommand]
        public async Task RevokeCertificateAsync()
        {
            if (SelectedCertificate == null) return;

            // Of the three status commands, only revocation asks for confirmation.
            var result = MessageBox.Show(
                $"{SelectedCertificate.CertificateNumber} numaralı sertifikayı iptal etmek istediğinize emin misiniz?\nBu işlem geri alınamaz!",
                "İptal Onayı",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;
            await UpdateStatusAsync(CertificateStatus.Revoked, "Sertifika iptal edildi");
        }

        [RelayCommand]
        public async Task RenewCertificateAsync()
        {
            if (SelectedCertificate == null) return;

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                var certificate = await context.Certificates.FindAsync(SelectedCertificate.Id);
                
                if (certificate != null)
                {
                    certificate.LastRenewalDate = DateTime.Now;
                    // A null count is taken as zero, so the first renewal stores 1.
                    certificate.RenewalCount = (certificate.RenewalCount ?? 0) + 1;
                    certificate.Status = CertificateStatus.Active;
                    
                    // Yeni son kullanma tarihi hesapla
                    if (certificate.ValidityMonths.HasValue)
                    {
                        // The new expiry runs from today, not from the old expiry: renewing a
                        // 12-month certificate early still yields today plus 12 months. Without
                        // ValidityMonths the expiry date is left unchanged, though the status
                        // still becomes Active.
                        certificate.ExpiryDate = DateTime.Today.AddMonths(certificate.ValidityMonths.Value);
                    }
                    
                    certificate.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "Sertifika yenilendi";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Yenileme hatası: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Shared by activate, suspend and revoke. It loads the row, sets the status and
        /// ModifiedDate, saves, then reloads the page.
        /// </summary>
        private async Task UpdateStatusAsync(CertificateStatus newStatus, string message)
        {
            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                var certificate = await context.Certificates.FindAsync(SelectedCertificate!.Id);
                
                if (certificate != null)
                {
                    certificate.Status = newStatus;
                    certificate.ModifiedDate = DateTime.Now;

                    // İptal: geri alınamaz kritik işlem — denetim kaydı
                    if (newStatus == CertificateStatus.Revoked)
                    {
                        // Only a revocation calls Denetle, and it does so on the same context
                        // before SaveChangesAsync.
                        context.Denetle("Uretim", "Cancel", "Certificates",
                            certificate.Id,
                            $"Sertifika iptal edildi (geri alınamaz): {certificate.CertificateNumber} — {certificate.Name}",
                            certificate.CertificateNumber, "WARN");
                    }

                    await context.SaveChangesAsync();
                }

                SuccessMessage = message;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Durum güncelleme hatası: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region Document Commands

        [RelayCommand]
        public void AddDocumentToEditing()
        {
            // Each picked file becomes a working document with Id 0 that still points at its
            // original location. Nothing is copied until SaveDocumentsAsync runs on save.
            var dialog = new OpenFileDialog
            {
                Title = "Sertifika Dosyası Seç",
                Filter = "PDF Dosyaları (*.pdf)|*.pdf|Tüm Dosyalar (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() != true) return;

            foreach (var filePath in dialog.FileNames)
            {
                var fileInfo = new FileInfo(filePath);
                var doc = new CertificateDocument
                {
                    FileName = fileInfo.Name,
                    FilePath = filePath,
                    DocumentType = "Orijinal",
                    UploadedAt = DateTime.Now,
                    IsActive = true
                };
                EditingDocuments.Add(doc);
            }
        }

        [RelayCommand]
        public void RemoveDocumentFromEditing(CertificateDocument? doc)
        {
            if (doc == null) return;
            // Only the working list changes, so a removed unsaved file is never copied.
            EditingDocuments.Remove(doc);
        }

        [RelayCommand]
        public void DownloadDocument(CertificateDocument? doc)
        {
            if (doc == null) return;
            try
            {
                // Opens the file with the program the shell associates with it. A missing file
                // shows a warning box instead of setting an error.
                if (File.Exists(doc.FilePath))
                    Process.Start(new ProcessStartInfo { FileName = doc.FilePath, UseShellExecute = true });
                else
                    MessageBox.Show($"Dosya bulunamadı: {doc.FileName}", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                SetError($"Dosya açılamadı: {ex.Message}");
            }
        }

        [RelayCommand]
        public async Task DeleteDocumentAsync(CertificateDocument? doc)
        {
            if (doc == null || SelectedCertificate == null) return;

            var result = MessageBox.Show(
                $"{doc.FileName} dosyasını silmek istediğinize emin misiniz?",
                "Dosya Silme",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;

                await using var context = await _contextFactory.CreateDbContextAsync();
                // Removes the row outright, unlike certificates, which are only flagged. The file
                // is deleted only after the save succeeds, so a failed save leaves it on disk.
                var existing = await context.CertificateDocuments.FindAsync(doc.Id);
                if (existing != null)
                {
                    context.CertificateDocuments.Remove(existing);
                    await context.SaveChangesAsync();

                    // Dosyayı da sil
                    if (File.Exists(existing.FilePath))
                    {
                        File.Delete(existing.FilePath);
                    }

                    // Updates the selected certificate's list directly instead of reloading the
                    // page.
                    Documents.Remove(doc);
                    SuccessMessage = "Dosya silindi";
                }
            }
            catch (Exception ex)
            {
                SetError($"Dosya silinemedi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task SaveDocumentsAsync(CyriviaDbContext context, int certificateId)
        {
            // Runs before the final save, so the copies are on disk when the new rows are written.
            // CreateDirectory does nothing when the folder already exists.
            var certificateFolder = Path.Combine(DocumentsBasePath, certificateId.ToString());
            Directory.CreateDirectory(certificateFolder);

            foreach (var doc in EditingDocuments)
            {
                // Only new documents (Id 0) whose source file still exists are copied; stored
                // documents are skipped.
                if (doc.Id == 0 && File.Exists(doc.FilePath))
                {
                    var targetPath = Path.Combine(certificateFolder, doc.FileName);
                    var counter = 1;
                    // Avoids overwriting. If report.pdf exists, the loop tries report_1.pdf, then
                    // report_2.pdf, until a name is free. The base name comes from the original
                    // each time, so suffixes do not stack.
                    while (File.Exists(targetPath))
                    {
                        var name = Path.GetFileNameWithoutExtension(doc.FileName);
                        var ext = Path.GetExtension(doc.FileName);
                        targetPath = Path.Combine(certificateFolder, $"{name}_{counter}{ext}");
                        counter++;
                    }
                    File.Copy(doc.FilePath, targetPath);

                    // The stored name and path are those of the copy, which may carry a suffix,
                    // not the picked original.
                    context.CertificateDocuments.Add(new CertificateDocument
                    {
                        CertificateId = certificateId,
                        FileName = Path.GetFileName(targetPath),
                        FilePath = targetPath,
                        DocumentType = doc.DocumentType,
                        Description = doc.Description,
                        Language = doc.Language,
                        UploadedAt = DateTime.Now,
                        IsActive = true
                    });
                }
            }
        }

        #endregion
    }
}
