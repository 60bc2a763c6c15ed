using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Services;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views;
using CYRIVIA.Desktop.Views.Integration;
using Microsoft.Web.WebView2.Wpf;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.Extensions.Configuration;
using MahApps.Metro.Controls;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>
/// E-Fatura Kutusu (Inbox) ViewModel
/// </summary>
public partial class InboxEInvoicesViewModel : PageViewModel
{
    // =====================================================================
    // SOURCE GENERATOR LAMBDA PARTIAL PROPERTY METHODLARI
    // Filtre/arama/secim degisince liste projeksiyonu yeniden uretilir;
    // [ObservableProperty] bu hook'lari otomatik baglar.
    // =====================================================================

    partial void OnSelectedInvoiceChanged(EInvoiceSummary? value)
    {
        // Fatura tipi satiri: fatura degisince once sifirla, sonra cozumle
        // (entegrasyon + GIB PDF; cache'de varsa aninda).
        SelectedResolvedTypeLabel = null;
        // Clear the previous invoice's type first, so its label and return flag never show against
        // the new selection while it resolves.
        SelectedIsReturn = false;
        SelectedTypeResolving = false;

        // A cleared selection or an invoice without a UUID keeps the type fields in this reset
        // state.
        var uuid = value?.Uuid;
        if (string.IsNullOrEmpty(uuid))
            return;
        // A cached result is applied at once. Otherwise it is resolved in the background.
        if (_resolvedTypeByUuid.TryGetValue(uuid, out var cached))
        {
            ApplyResolvedType(value, cached);
        }
        else
        {
            // This call is not awaited, so its completion and any exception are not observed here.
            _ = ResolveSelectedTypeAsync(value, uuid); // fire-and-forget
        }
    }

    /// <summary>
    /// While a batch filter update is running, single changes skip the refresh, so the list is
    /// rebuilt once and not once per filter.
    /// </summary>
    partial void OnSearchTextChanged(string? value) { if (!_topluFiltreGuncelleme) RefreshDisplayed(); }
    partial void OnSelectedStatusChanged(string value) { if (!_topluFiltreGuncelleme) RefreshDisplayed(); }
    partial void OnSelectedInvoiceTypeChanged(string value) { if (!_topluFiltreGuncelleme) RefreshDisplayed(); }
    partial void OnSelectedImportStateChanged(string value) { if (!_topluFiltreGuncelleme) RefreshDisplayed(); }

    // Hesap arama kutusu degisince tara
    partial void OnAccountSearchTextChanged(string value) => _ = SearchAccountsAsync();

    partial void OnSelectedReturnReceiptCandidateChanged(CYRIVIA.Infrastructure.Services.Warehouse.ReturnReceiptCandidate? value)
    {
        // Kullanici elle eslestirdi -> satirlari cevir -> eslesme/miktar/serbest yeniden hesapla
        // (tarih penceresinden bagimsiz: bu fiste yoksa zaten serbest kalmali)
        _manualReturnReceiptIds = value != null && value.Id > 0 ? [value.Id] : [];
        // Rematch only while the return import preview is open.
        if (IsReturnImportPreview)
            _ = RefreshReturnReceiptMatchAsync();
    }

    partial void OnImportSupplierCodeChanged(string value) => UpdateCariLabel();

    partial void OnImportPostingTargetChanged(string value) => UpdateCariLabel();

    partial void OnIsEditingSupplierChanged(bool value)
    {
        // Kullanici aramaya doner -> onerilen listeyi tekrar Acik yap
        OnPropertyChanged(nameof(ShowSupplierSearchPanel));
    }

    partial void OnImportSupplierMatchedByVknChanged(bool value)
    {
        // VKN eslesmesi bile olsa arama tikla ile gizlenir/acilir
        OnPropertyChanged(nameof(ShowSupplierSearchPanel));
    }

    partial void OnSelectedBranchCandidateChanged(BranchCandidate? value)
    {
        // Clearing the selection leaves the current branch fields unchanged.
        if (value == null)
            return;

        ImportSupplierBranchId = value.Id;
        ImportSupplierBranchName = value.Name;
        ImportBranchMethod = "Elle";
        // Marks the manually chosen branch as not yet learned.
        _branchLearnPending = true;
    }

    partial void OnSelectedProductSearchResultChanged(ProductSearchItem? value)
    {
        // Both template commands depend on the selected product, so their enabled state is
        // re-evaluated.
        OpenCreateFromTemplateCommand.NotifyCanExecuteChanged();
        CreateFromTemplateCommand.NotifyCanExecuteChanged();
    }

    partial void OnCreateFromTemplateBusyChanged(bool value)
    {
        CreateFromTemplateCommand.NotifyCanExecuteChanged();
    }

    partial void OnCreateFromTemplateSelectedUnitChanged(CYRIVIA.Domain.Entities.MDM.Unit? value)
    {
        // Secili birim, sablon urunun temel biriminden farkliysa
        // ambalaj ve donusum kopyalama kapatilir.
        CreateFromTemplateUnitDiffers = value != null
            && SelectedProductSearchResult != null
            && value.Id != SelectedProductSearchResult.BaseUnitId;
        // Copying is only switched off. Going back to the base unit does not switch it on again.
        if (CreateFromTemplateUnitDiffers)
        {
            CreateFromTemplateCopyPackaging = false;
            CreateFromTemplateCopyConversions = false;
        }
    }
}
