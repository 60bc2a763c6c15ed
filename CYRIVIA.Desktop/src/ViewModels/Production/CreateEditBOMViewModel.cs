/*
 * Creates or edits one recipe. InitializeAsync loads the product, unit and production group lists,
 * then either the recipe with its non-deleted lines or a new recipe with defaults. The grids edit
 * plain entity objects that no context tracks. SaveAsync validates, then in one transaction writes
 * the header, removes stored lines that are gone from the grids, updates the rest by Id and adds
 * rows whose Id is 0. After that it returns to the recipe list, as Cancel does without saving.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Reçete oluştur/düzenle: başlık (kod, versiyon, tip, ürün, parti büyüklüğü, geçerlilik),
/// bileşen satırları (BOMDetail) ve çıktılar (BOMOutput). Kaydet: başlık upsert, satırlar eşlenir
/// (grid'den kaldırılan silinir, mevcut güncellenir, yeni eklenir).
/// </summary>
public partial class CreateEditBOMViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// When this is null, saving and cancelling cannot return to the recipe list.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.BOM.MANAGE";

    [ObservableProperty] private bool _isEditMode;
    [ObservableProperty] private BillOfMaterials _editingBOM = new();
    [ObservableProperty] private ObservableCollection<BOMDetail> _details = new();
    [ObservableProperty] private BOMDetail? _selectedDetail;
    [ObservableProperty] private ObservableCollection<BOMOutput> _outputs = new();
    [ObservableProperty] private BOMOutput? _selectedOutput;
    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<ProductionGroup> _productionGroups = new();

    public IReadOnlyList<string> BOMTypes { get; } = new[] { "Production", "Packaging" };

    public CreateEditBOMViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Yeni Reçete", "Reçete başlığı, bileşenler ve çıktılar", "FileTree")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>The Turkish name of a production step type (its Description).</summary>
    public static string GetStepTypeText(ProductionStepType type) => EnumHelper.GetDescription(type);

    public async Task InitializeAsync(int id = 0)
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await ctx.Products.AsNoTracking().Include(p => p.BaseUnit)
                .Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
            Units = new ObservableCollection<Unit>(await ctx.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.UnitCode).ToListAsync());
            ProductionGroups = new ObservableCollection<ProductionGroup>(await ctx.ProductionGroups.AsNoTracking().Where(g => g.IsActive).ToListAsync());

            if (id > 0)
            {
                // Lines and outputs are loaded without their products and units; those are
                // attached below from the lookup lists.
                var bom = await ctx.BillOfMaterials.AsNoTracking()
                    .Include(b => b.Details).Include(b => b.Outputs)
                    .FirstOrDefaultAsync(b => b.Id == id);
                if (bom == null) { SetError($"Reçete bulunamadı (Id {id})."); return; }
                EditingBOM = bom;
                Details = new ObservableCollection<BOMDetail>(bom.Details.Where(d => !d.IsDeleted).OrderBy(d => d.ItemSequence));
                Outputs = new ObservableCollection<BOMOutput>(bom.Outputs.Where(o => !o.IsDeleted).OrderBy(o => o.SortOrder));
                // Each line's product and unit are set to the same instances held in Products and
                // Units, so the grid pickers find them. A product or unit that is no longer active
                // is not in the lists and is set to null.
                foreach (var d in Details) { d.ComponentProduct = Products.FirstOrDefault(p => p.Id == d.ComponentProductId); d.Unit = Units.FirstOrDefault(u => u.Id == d.UnitId); }
                foreach (var o in Outputs) { o.Product = Products.FirstOrDefault(p => p.Id == o.ProductId); o.Unit = Units.FirstOrDefault(u => u.Id == o.UnitId); }
                IsEditMode = true;
                PageTitle = $"{bom.BOMCode} / {bom.BOMVersion}";
            }
            else
            {
                // The code is "BOM-" plus the time to the second. A new recipe starts at version
                // 1.0, batch size 1, 100% expected yield, valid from today.
                EditingBOM = new BillOfMaterials
                {
                    BOMCode = $"BOM-{DateTime.Now:yyyyMMddHHmmss}",
                    BOMVersion = "1.0",
                    BOMType = "Production",
                    BatchSize = 1,
                    ExpectedYield = 100,
                    ValidFrom = DateTime.Today,
                    IsActive = true
                };
                Details = new();
                Outputs = new();
                IsEditMode = false;
                PageTitle = "Yeni Reçete";
            }
        }
        catch (Exception ex)
        {
            SetError($"Sayfa hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>A component picked in a line: the line takes the product and its base unit.</summary>
    public void OnDetailProductSelected(BOMDetail detail, Product product)
    {
        detail.ComponentProductId = product.Id;
        detail.ComponentProduct = product;
        // Picking a product always replaces the line's unit with the product's base unit, even if
        // a unit was chosen before.
        detail.UnitId = product.BaseUnitId;
        detail.Unit = Units.FirstOrDefault(u => u.Id == product.BaseUnitId);
    }

    [RelayCommand]
    private void AddDetail()
    {
        var detail = new BOMDetail { ItemSequence = Details.Count == 0 ? 10 : Details.Max(d => d.ItemSequence) + 10, Quantity = 1, IsActive = true };
        Details.Add(detail);
        SelectedDetail = detail;
    }

    [RelayCommand]
    private void RemoveDetail()
    {
        // Removing a line only changes the grid. The stored line is deleted at save, because it is
        // no longer found here.
        if (SelectedDetail != null) Details.Remove(SelectedDetail);
    }

    [RelayCommand]
    private void AddOutput()
    {
        // Only an output added to an empty list is marked primary. SortOrder is the count plus
        // one, so outputs get 1, 2, 3 in the order they are added.
        var output = new BOMOutput { OutputQuantity = 1, YieldPercentage = 100, IsPrimaryOutput = Outputs.Count == 0, SortOrder = Outputs.Count + 1, IsActive = true };
        Outputs.Add(output);
        SelectedOutput = output;
    }

    [RelayCommand]
    private void RemoveOutput()
    {
        if (SelectedOutput != null) Outputs.Remove(SelectedOutput);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var b = EditingBOM;
        // The checks run in order and stop at the first failure: code and version, product, batch
        // size and unit, then lines, then outputs.
        if (string.IsNullOrWhiteSpace(b.BOMCode) || string.IsNullOrWhiteSpace(b.BOMVersion)) { SetError("Reçete kodu ve versiyonu zorunludur."); return; }
        if (b.ProductId <= 0) { SetError("Ürün seçimi zorunludur."); return; }
        if (b.BatchSize <= 0 || b.BatchSizeUnitId <= 0) { SetError("Parti büyüklüğü ve birimi zorunludur."); return; }
        // The first bad line is named by its sequence, so a line at sequence 20 without a unit
        // gives "Satır 20: …".
        var bad = Details.FirstOrDefault(d => d.ComponentProductId <= 0 || d.UnitId <= 0 || d.Quantity <= 0);
        if (bad != null) { SetError($"Satır {bad.ItemSequence}: bileşen, birim ve pozitif miktar zorunludur."); return; }
        if (Outputs.Any(o => o.ProductId <= 0 || o.UnitId <= 0)) { SetError("Çıktı satırlarında ürün ve birim zorunludur."); return; }

        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Another non-deleted recipe with the same code and version blocks the save. The
            // recipe's own Id is excluded, so an edit that keeps its code and version still
            // passes.
            if (await ctx.BillOfMaterials.AnyAsync(x => x.BOMCode == b.BOMCode && x.BOMVersion == b.BOMVersion && x.Id != b.Id && !x.IsDeleted))
            {
                SetError("Bu kod ve versiyonda bir reçete zaten var.");
                return;
            }
            // The header and both sets of lines are written in one transaction. An exception
            // before CommitAsync leaves all of it uncommitted.
            await using var tx = await ctx.Database.BeginTransactionAsync();
            BillOfMaterials bom;
            if (b.Id == 0)
            {
                bom = new BillOfMaterials { CreatedDate = DateTime.Now };
                ctx.BillOfMaterials.Add(bom);
            }
            else
            {
                // The header is read again into this context so that it is tracked. EditingBOM
                // came from a no-tracking query and only supplies values.
                bom = await ctx.BillOfMaterials.FirstAsync(x => x.Id == b.Id);
                bom.ModifiedDate = DateTime.Now;
            }
            bom.BOMCode = b.BOMCode.Trim();
            bom.BOMVersion = b.BOMVersion.Trim();
            bom.BOMType = b.BOMType;
            bom.ProductId = b.ProductId;
            bom.BatchSize = b.BatchSize;
            bom.BatchSizeUnitId = b.BatchSizeUnitId;
            bom.ExpectedYield = b.ExpectedYield;
            bom.ValidFrom = b.ValidFrom;
            bom.ValidTo = b.ValidTo;
            bom.EvaporationRate = b.EvaporationRate;
            bom.ProductionGroupId = b.ProductionGroupId;
            bom.Notes = b.Notes;
            bom.IsActive = b.IsActive;
            // Saved first, so a new header has its database Id before new lines and outputs take
            // it as BOMId and BillOfMaterialsId.
            await ctx.SaveChangesAsync();

            // This includes lines flagged IsDeleted; they were never loaded into the grid, so they
            // are removed as well.
            var dbDetails = await ctx.BOMDetails.Where(d => d.BOMId == bom.Id).ToListAsync();
            // A stored line is removed when no grid row has its Id. Grid rows with Id 0 match no
            // stored line.
            ctx.BOMDetails.RemoveRange(dbDetails.Where(d => Details.All(x => x.Id != d.Id)));
            foreach (var row in Details)
            {
                // Rows with Id 0, or whose Id is no longer stored, get a new entity. The rest
                // update the tracked stored line, so grid objects are never attached to the
                // context.
                var d = row.Id == 0 ? null : dbDetails.FirstOrDefault(x => x.Id == row.Id);
                if (d == null) { d = new BOMDetail { BOMId = bom.Id, CreatedDate = DateTime.Now, IsActive = true }; ctx.BOMDetails.Add(d); }
                d.ItemSequence = row.ItemSequence;
                d.ComponentProductId = row.ComponentProductId;
                d.Quantity = row.Quantity;
                d.UnitId = row.UnitId;
                d.ScrapPercentage = row.ScrapPercentage;
            }

            // Outputs follow the same remove, update or add matching as the lines, keyed by
            // BillOfMaterialsId.
            var dbOutputs = await ctx.BOMOutputs.Where(o => o.BillOfMaterialsId == bom.Id).ToListAsync();
            ctx.BOMOutputs.RemoveRange(dbOutputs.Where(o => Outputs.All(x => x.Id != o.Id)));
            foreach (var row in Outputs)
            {
                var o = row.Id == 0 ? null : dbOutputs.FirstOrDefault(x => x.Id == row.Id);
                if (o == null) { o = new BOMOutput { BillOfMaterialsId = bom.Id, CreatedDate = DateTime.Now, IsActive = true }; ctx.BOMOutputs.Add(o); }
                o.ProductId = row.ProductId;
                o.OutputQuantity = row.OutputQuantity;
                o.UnitId = row.UnitId;
                o.IsPrimaryOutput = row.IsPrimaryOutput;
                o.YieldPercentage = row.YieldPercentage;
                o.SortOrder = row.SortOrder;
                o.Notes = row.Notes;
            }
            await ctx.SaveChangesAsync();
            await tx.CommitAsync();
            // b is still EditingBOM, whose Id stays 0 for a new recipe, so the message can tell
            // creation from update.
            SetSuccess(b.Id == 0 ? "Reçete oluşturuldu." : "Reçete güncellendi.");
            NavigateBack();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigateBack();

    private void NavigateBack()
        => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(BillOfMaterialsViewModel));
}
