/*
 * Shows one price list and its items, and lets the user add, edit and delete items.
 * InitializeAsync must run first: it loads the list header, fills the product and tax pickers,
 * then loads the items. Every command returns early while PriceList is null. Add and edit work on
 * EditingItem, which is either a new item or a copy of the selected one, so grid rows change only
 * when a save reloads them. Each operation opens its own short-lived context.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Bir fiyat listesinin kalemleri: ürün fiyatı, miktar aralığı, geçerlilik ve vergi.</summary>
public partial class PriceListDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private PriceList? _priceList;
    [ObservableProperty] private ObservableCollection<PriceListItem> _items = new();
    [ObservableProperty] private PriceListItem? _selectedItem;
    [ObservableProperty] private PriceListItem _editingItem = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Tax> _taxes = new();

    public override string RequiredPermissionCode => "MDM.PRICELISTS.VIEW";

    public PriceListDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Fiyat Listesi", "Fiyat listesi kalemleri", "Tag")
    {
        _contextFactory = contextFactory;
    }

    public async Task InitializeAsync(int priceListId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // If the id is not found, PriceList stays null and the title is unchanged. The
        // LoadItemsAsync call below then returns without loading anything.
        PriceList = await context.PriceLists.AsNoTracking().Include(p => p.Currency).FirstOrDefaultAsync(p => p.Id == priceListId);
        if (PriceList != null) Title = $"{PriceList.Code} - {PriceList.Name}";
        // The product picker lists only active, non-deleted products ordered by code. The tax
        // picker lists active taxes ordered by rate.
        Products = new ObservableCollection<Product>(await MdmLookups.ProductsAsync(context));
        Taxes = new ObservableCollection<Tax>(await MdmLookups.TaxesAsync(context));
        await LoadItemsAsync();
    }

    [RelayCommand]
    private async Task LoadItemsAsync()
    {
        if (PriceList == null) return;
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Both the item's own tax and its product's tax are included, so the grid can show
            // either one. Items marked deleted are skipped.
            var items = await context.PriceListItems.AsNoTracking()
                .Include(i => i.Product).ThenInclude(p => p!.Tax).Include(i => i.Tax)
                .Where(i => i.PriceListId == PriceList.Id && !i.IsDeleted)
                .OrderBy(i => i.Product!.ProductCode)
                .ToListAsync();
            Items = new ObservableCollection<PriceListItem>(items);
        }
        catch (Exception ex)
        {
            SetError($"Veri yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewItem()
    {
        if (PriceList == null) return;
        // A new item takes its list id and currency from the header. Its Id stays zero, which is
        // how SaveItemAsync knows to insert it.
        EditingItem = new PriceListItem { PriceListId = PriceList.Id, CurrencyId = PriceList.CurrencyId };
        IsEditing = true;
    }

    [RelayCommand]
    private void EditItem()
    {
        if (SelectedItem == null) return;
        // Only value-type and string properties are copied. Navigations such as Product are left
        // out, so saving never inserts related rows again, and cancelling just discards the copy.
        EditingItem = MdmLookups.ScalarCopy(SelectedItem);
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit() => IsEditing = false;

    [RelayCommand]
    private async Task SaveItemAsync()
    {
        // A ProductId of zero means no product was picked, so nothing is saved.
        if (EditingItem.ProductId == 0)
        {
            SetError("Ürün seçilmelidir.");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // A zero Id inserts a new item. Otherwise the stored row is loaded and updated, and a
            // null result means it no longer exists.
            if (EditingItem.Id == 0)
                context.PriceListItems.Add(EditingItem);
            else if (await Helpers.DetachedUpdateHelper.YukleVeKopyalaAsync(context, EditingItem) == null)
            {
                SetError("Kayıt bulunamadı (başka oturumda silinmiş olabilir).");
                return;
            }
            await context.SaveChangesAsync();
            // The form closes only after a successful save. On an error it stays open with the
            // message.
            IsEditing = false;
            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteItemAsync()
    {
        if (SelectedItem == null) return;
        if (System.Windows.MessageBox.Show("Bu kalemi silmek istediginizden emin misiniz?", "Silme Onay",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // If the item is already gone, nothing is removed, but the list is still reloaded so
            // the grid matches the database.
            var item = await context.PriceListItems.FindAsync(SelectedItem.Id);
            if (item != null)
            {
                context.PriceListItems.Remove(item);
                await context.SaveChangesAsync();
            }
            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
