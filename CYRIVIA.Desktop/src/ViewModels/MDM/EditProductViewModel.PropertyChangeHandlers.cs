/*
 * Handles change hooks for the product edit view model's observable properties: it raises
 * notifications for dependent computed properties and derives related values. Setting
 * MasterProductId from the alternative-link toggle triggers its own hook, which refreshes the
 * master flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class EditProductViewModel : PageViewModel
{
    /// <summary>Combodaki seçenekler.</summary>
    public static string[] IncomingQcOptions { get; } = ["Otomatik (ürün türüne göre)", "Giriş KK ZORUNLU", "KK'sız — doğrudan stoğa"];

    partial void OnGtinChanged(string? value)
    {
        OnPropertyChanged("CanGenerateCaseGtin");
        OnPropertyChanged("CaseGtinUretToolTip");
        // Clearing the status message and the validity flag drops the result for the previous
        // GTIN, so it is not shown for the edited one.
        GtinDurumMesaji = null;
        GtinGecerli = null;
    }

    partial void OnImageUrlChanged(string? value)
    {
        HasValidImage = !string.IsNullOrWhiteSpace(value);
    }

    partial void OnSelectedCategoryChanged(ProductCategory? value)
    {
        if (value is null) { return; }
        // A category without a parent is top-level, so its own name becomes the product type.
        if (!value.ParentCategoryId.HasValue)
        {
            ProductType = value.CategoryName;
            return;
        }
        // For a subcategory, the type comes from the parent whose children include it; if no
        // parent matches, ProductType keeps its old value.
        var parent = _parentCategories.FirstOrDefault(p => p.ChildCategories.Any(c => c.Id == value.Id));
        if (parent is not null) { ProductType = parent.CategoryName; }
    }

    partial void OnSelectedBrandChanged(Brand? value)
    {
        OnPropertyChanged("CanGenerateGtin");
        OnPropertyChanged("GtinUretToolTip");
    }

    partial void OnMasterProductIdChanged(int? value)
    {
        OnPropertyChanged("HasMaster");
        OnPropertyChanged("CanManageChildren");
    }

    /// <summary>
    /// Outside duplicate mode the toggle does not change MasterProductId.
    /// </summary>
    partial void OnLinkAsAlternativeChanged(bool value) { if (IsDuplicateMode) { MasterProductId = value ? _duplicateMasterId : null; } }
}
