/*
 * Backs a page for editing the stored links between a supplier's own product code or name and a
 * product in this system. LoadDataAsync fills the supplier and product pick lists once, then reads
 * the stored matches into the master list _all, and ApplyFilter copies the rows that fit the
 * search text into Matches for display. AddMatch puts unsaved rows with Id 0 into both lists.
 * SaveAsync writes every valid row in _all, inserting or updating, and then reloads.
 * DeleteMatchAsync soft-deletes a stored row. Each database operation opens its own short-lived
 * context from the factory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Integration
{
    /// <summary>
    /// Kalıcı tedarikçi-ürün eşlemeleri: gelen e-Belge kalemleri (ör. "20PC210" / "20 TH SİGORTE SM")
    /// bu tabloyla sistem ürününe çözümlenir → aynı ürün her dönemde otomatik eşleşir.
    /// Kullanıcı satıcı + ürün seçmesi yeterli; sonraki içeri-almalarda sizin ürününüz otomatik gelir.
    /// </summary>
    public partial class EDocumentProductMatchesViewModel : PageViewModel
    {
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        [ObservableProperty] private string? _searchText;
        [ObservableProperty] private string? _successMessage;

        public EDocumentProductMatchesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("Satıcı-Ürün Eşlemeleri", "Gelen e-Fatura kalemlerinin sistem ürünlerine kalıcı eşlenmesi", "LinkVariant")
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Master list of all loaded and unsaved rows; Matches is rebuilt from it on each filter,
        /// and SaveAsync walks this list rather than Matches, so rows hidden by the current search
        /// are still saved.
        /// </summary>
        private List<EDocProductMatchRowVM> _all = new();

        [ObservableProperty] private ObservableCollection<EDocProductMatchRowVM> _matches = new();
        [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = new();
        [ObservableProperty] private ObservableCollection<ProductLite> _products = new();

        /// <summary>
        /// Re-filters on every change of the search text, so the grid follows typing without a
        /// reload.
        /// </summary>
        partial void OnSearchTextChanged(string? value) => ApplyFilter();

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();
                SuccessMessage = null;

                using var ctx = await _contextFactory.CreateDbContextAsync();

                // The pick lists load only while empty, and nothing here clears them, so a refresh
                // leaves suppliers and products as they were first read.
                if (Suppliers.Count == 0)
                {
                    var sups = await ctx.BusinessPartners.AsNoTracking()
                        .Where(bp => bp.IsActive && !bp.IsDeleted)
                        .OrderBy(bp => bp.CompanyName)
                        .ToListAsync();
                    Suppliers = new ObservableCollection<BusinessPartner>(sups);
                }

                if (Products.Count == 0)
                {
                    var prods = await ctx.Set<Product>().AsNoTracking()
                        .Where(p => p.IsActive && !p.IsDeleted)
                        .OrderBy(p => p.ProductName)
                        .Select(p => new ProductLite { Id = p.Id, Code = p.ProductCode, Name = p.ProductName })
                        .ToListAsync();
                    Products = new ObservableCollection<ProductLite>(prods);
                }

                // Ordering by Id descending before Take(2000) keeps the 2000 newest matches; older
                // ones are not listed, filtered or saved from this page.
                var rows = await ctx.Set<EDocumentProductMatch>().AsNoTracking()
                    .Where(m => !m.IsDeleted)
                    .OrderByDescending(m => m.Id)
                    .Take(2000)
                    .ToListAsync();

                // _all is replaced, not merged, so any unsaved Id 0 row added before this reload
                // is dropped.
                _all = rows.Select(m => new EDocProductMatchRowVM
                {
                    Id = m.Id,
                    BusinessPartnerId = m.BusinessPartnerId,
                    SupplierProductCode = m.SupplierProductCode,
                    SupplierProductName = m.SupplierProductName,
                    ProductId = m.ProductId,
                }).ToList();

                ApplyFilter();
            }
            catch (Exception ex)
            {
                SetError($"Eşlemeler yüklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ApplyFilter()
        {
            IEnumerable<EDocProductMatchRowVM> q = _all;
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // A row matches if the text is in its supplier code, its supplier name, or the
                // company name of its supplier; for example, typing part of a supplier's company
                // name lists all of that supplier's rows even when their codes do not contain it.
                var s = TurkishSearch.Normalize(SearchText.Trim());
                var supIds = Suppliers.Where(x => TurkishSearch.NormalizedContains(x.CompanyName, s)).Select(x => x.Id).ToHashSet();
                q = q.Where(m => TurkishSearch.NormalizedContains(m.SupplierProductCode, s) ||
                                 TurkishSearch.NormalizedContains(m.SupplierProductName, s) ||
                                 supIds.Contains(m.BusinessPartnerId));
            }
            // Replacing the whole collection raises one property change for Matches instead of
            // per-item events.
            Matches = new ObservableCollection<EDocProductMatchRowVM>(q);
        }

        // Yerel placeholder ekle: alttan sadece satıcı ve ürün seçmek yeterli
        [RelayCommand]
        private void AddMatch()
        {
            // Defaults to the first supplier and product; with an empty list the Id falls back to
            // 0, which SaveAsync treats as "not chosen" and skips.
            var row = new EDocProductMatchRowVM
            {
                Id = 0,
                BusinessPartnerId = Suppliers.FirstOrDefault()?.Id ?? 0,
                SupplierProductCode = "",
                SupplierProductName = "",
                ProductId = Products.FirstOrDefault()?.Id ?? 0
            };
            _all.Insert(0, row);
            // Inserted straight into Matches without re-filtering, so the new row shows even if it
            // does not fit the current search.
            Matches.Insert(0, row);
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();
                SuccessMessage = null;

                using var ctx = await _contextFactory.CreateDbContextAsync();

                int saved = 0;
                foreach (var r in _all)
                {
                    if (r.BusinessPartnerId <= 0) continue;
                    // Rows without a supplier, a product or a non-blank supplier code are skipped
                    // and not counted; a skipped new row disappears when the reload after saving
                    // rebuilds _all.
                    if ((r.ProductId ?? 0) <= 0 || string.IsNullOrWhiteSpace(r.SupplierProductCode)) continue;

                    // Id 0 marks a row never stored, so it becomes an insert; any other Id is an
                    // update of the stored record.
                    if (r.Id == 0)
                    {
                        ctx.Set<EDocumentProductMatch>().Add(new EDocumentProductMatch
                        {
                            BusinessPartnerId = r.BusinessPartnerId,
                            SupplierProductCode = r.SupplierProductCode.Trim(),
                            SupplierProductName = (r.SupplierProductName ?? "").Trim(),
                            ProductId = r.ProductId,
                            CreatedDate = System.DateTime.UtcNow
                        });
                        // saved counts every valid row written, not only changed ones: with 50
                        // loaded rows and one edited, the message reports 50, and all 50 get a new
                        // ModifiedDate.
                        saved++;
                    }
                    else
                    {
                        var e = await ctx.Set<EDocumentProductMatch>().FindAsync(r.Id);
                        // A stored row that no longer exists is skipped silently and not counted.
                        if (e == null) continue;
                        e.BusinessPartnerId = r.BusinessPartnerId;
                        e.SupplierProductCode = r.SupplierProductCode.Trim();
                        e.SupplierProductName = (r.SupplierProductName ?? "").Trim();
                        e.ProductId = r.ProductId;
                        e.ModifiedDate = System.DateTime.UtcNow;
                        saved++;
                    }
                }

                // All inserts and updates are committed in this single call, after the loop has
                // queued them.
                await ctx.SaveChangesAsync();
                SuccessMessage = $"{saved} eşleme kaydedildi. Sonraki içeri-almalarda otomatik kullanılacak.";
                // Reloading replaces the saved Id 0 rows with their stored versions, which carry
                // real Ids, so a second save updates them instead of inserting duplicates.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kaydetme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task DeleteMatchAsync(EDocProductMatchRowVM? row)
        {
            if (row == null) return;
            // An unsaved row exists only in memory, so it is removed without confirmation or a
            // database call.
            if (row.Id == 0) { _all.Remove(row); Matches.Remove(row); return; }

            if (MessageBox.Show("Bu eşleme silinsin mi?", "Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                IsLoading = true;
                using var ctx = await _contextFactory.CreateDbContextAsync();
                var e = await ctx.Set<EDocumentProductMatch>().FindAsync(row.Id);
                if (e != null)
                {
                    // Soft delete: the record stays in the table but LoadDataAsync filters it out
                    // through IsDeleted.
                    e.IsDeleted = true;
                    e.ModifiedDate = System.DateTime.UtcNow;
                    await ctx.SaveChangesAsync();
                }
                // The row is removed from both lists even when the record was not found, keeping
                // the view in step with the database.
                _all.Remove(row);
                Matches.Remove(row);
            }
            catch (Exception ex)
            {
                SetError($"Silme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Drops unsaved rows before LoadDataAsync rebuilds the list from the database.
            _all.Clear();
            await LoadDataAsync();
        }
    }

    public partial class EDocProductMatchRowVM : ObservableObject
    {
        /// <summary>
        /// 0 means the row has not been stored yet; SaveAsync and DeleteMatchAsync branch on this.
        /// </summary>
        [ObservableProperty] private int _id;
        [ObservableProperty] private int _businessPartnerId;
        [ObservableProperty] private string? _supplierProductCode;
        [ObservableProperty] private string? _supplierProductName;
        /// <summary>
        /// Nullable; SaveAsync treats null the same as 0 and skips the row.
        /// </summary>
        [ObservableProperty] private int? _productId;
    }

    public class ProductLite
    {
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Text for the product picker, e.g. Code "A1" and Name "Bolt" give "A1 — Bolt".
        /// </summary>
        public string Display => $"{Code} — {Name}";
    }

    public class WarehouseSelectItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }
}
