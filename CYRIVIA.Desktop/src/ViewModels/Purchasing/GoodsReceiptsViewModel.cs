using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Integration;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Purchasing
{
    /// <summary>
    /// Mal Kabul (Goods Receipt) listesi ve filtreleme ViewModel'i.
    /// </summary>
    public partial class GoodsReceiptsViewModel : PageViewModel
    {
        #region Gözlemlenebilir Özellikler (Observable Properties)

        /// <summary>
        /// Seçili olan girdinin detaylı model'i (Modal ekranı için)
        /// </summary>
        [ObservableProperty]
        private CYRIVIA.Desktop.Models.ReceiptDetailModel? _detayModel;

        [ObservableProperty]
        private ObservableCollection<ProductSearchItem> _productSearchResults = new();

        [ObservableProperty]
        private ObservableCollection<PurchaseOrderOptionVM> _importOrderOptions = new();

        [ObservableProperty]
        private PurchaseOrderOptionVM? _selectedImportOrder;

        [ObservableProperty]
        private string _orderPreviewText = "";

        [ObservableProperty]
        private ObservableCollection<GoodsReceiptOptionVM> _importReceiptOptions = new();

        [ObservableProperty]
        private GoodsReceiptOptionVM? _selectedImportReceipt;

        [ObservableProperty]
        private string _receiptLinkPreviewText = "";

        [ObservableProperty]
        private ProductSearchItem? _selectedProductSearchResult;

        partial void OnSelectedItemChanged(GoodsReceipt? value)
        {
            // CanRollbackSelected computed propertysini tetikle
            OnPropertyChanged(nameof(CanRollbackSelected));
            OnPropertyChanged(nameof(CanPutAwaySelected));
        }

        /// <summary>
        /// Yukleme durumu değiştiğinde overlay görünürlüğünü tetikle
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // The overlay visibility is derived from the loading flag (declared on the base view
            // model), so it needs its own change notification here or bindings would not refresh.
            if (e.PropertyName == nameof(IsLoading))
                OnPropertyChanged(nameof(YuklemeKaplamasiGorunur));
        }

        /// <summary>
        /// Modal (arka sayfa sızmayı önleyen) açık mı?
        /// </summary>
        [ObservableProperty]
        private bool _isDetayModalAcik;

        [ObservableProperty]
        private bool _isCreateFromTemplateOpen;

        [ObservableProperty]
        private string _createFromTemplateName = string.Empty;

        [ObservableProperty]
        private string _createFromTemplateCode = string.Empty;

        [ObservableProperty]
        private bool _createFromTemplateCopyPackaging;

        [ObservableProperty]
        private bool _createFromTemplateCopyConversions;

        [ObservableProperty]
        private bool _createFromTemplateBusy;

        [ObservableProperty]
        private string _createFromTemplateError = string.Empty;

        /// <summary>
        /// The unit choices offered when creating a product from the template.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Unit> _createFromTemplateUnits = [];

        [ObservableProperty]
        private Unit? _createFromTemplateSelectedUnit;

        /// <summary>
        /// Set only by the selected-unit change handler; the panel reads it to warn about a unit
        /// mismatch.
        /// </summary>
        [ObservableProperty]
        private bool _createFromTemplateUnitDiffers;

        partial void OnCreateFromTemplateBusyChanged(bool value)
        {
            // The read-only state of the name field follows the busy flag, so the name cannot be
            // edited while a create runs.
            OnPropertyChanged(nameof(CreateFromTemplateNameReadonly));
        }

        partial void OnCreateFromTemplateSelectedUnitChanged(Unit? value)
        {
            // Seçilen birim, şablonda izlenen birimden farklı mı? farklıysa panel uyarır.
            CreateFromTemplateUnitDiffers = value != null
                && !(_activeTemplateObservedUnitId != null && value.Id == _activeTemplateObservedUnitId);
        }

        /// <summary>
        /// Detay modalındayken rollback önizleme alt modali açık mı?
        /// </summary>
        [ObservableProperty]
        private bool _isRollbackPreviewOpen;

        /// <summary>
        /// Rollback önizleme alt modalının başlığı.
        /// </summary>
        [ObservableProperty]
        private string _rollbackBaslik = "Web'den Geri Alma Önizleme";

        /// <summary>
        /// Rollback önizleme özeti.
        /// </summary>
        [ObservableProperty]
        private string _rollbackOzet = string.Empty;

        [ObservableProperty]
        private ObservableCollection<string> _rollbackLotlar = [];

        [ObservableProperty]
        private ObservableCollection<string> _rollbackSiparisler = [];

        [ObservableProperty]
        private ObservableCollection<string> _rollbackOtomatikSiparisler = [];

        [ObservableProperty]
        private ObservableCollection<string> _rollbackIrsaliyeler = [];

        /// <summary>
        /// Items that block the rollback, listed in the preview.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _rollbackBloklar = [];

        /// <summary>
        /// Whether the rollback preview allows the web import to be undone.
        /// </summary>
        [ObservableProperty]
        private bool _rollbackGeriAlinabilir;

        [ObservableProperty]
        private string _rollbackModalMesaji = string.Empty;

        #region Arama ve Filtreleme Özellikleri

        /// <summary>
        /// "Durum" filtresi değiştiğinde aramayı otomatik tetikler.
        /// </summary>
        partial void OnSelectedStatusFilterChanged(string? value)
        {
            // The summary is raised even during initialisation, so it stays correct although no
            // search runs.
            OnPropertyChanged(nameof(ActiveFilterSummary));

            // While filters are being initialised, each assignment would otherwise reset the page
            // and start its own search; the guard lets setup assign several filters without firing
            // a search per change.
            if (_isInitializingFilters) return;
            CurrentPage = 1;
            // Fire-and-forget: the setter cannot await, so a later filter change can start a
            // second search while this one is still running.
            _ = SearchAsync();
        }

        /// <summary>
        /// "Serbest Arama" metni değiştiğinde sayfayı başa alır.
        /// </summary>
        partial void OnSearchTextChanged(string? value)
        {
            // Unlike the status and supplier filters, text changes only reset the page and start
            // no search, so typing does not query on every keystroke.
            if (_isInitializingFilters) return;
            // Any filter change resets to page 1, because the old page number may lie beyond the
            // page count of the new result set.
            CurrentPage = 1;
        }

        /// <summary>
        /// "Tedarikçi" filtresi değiştiğinde aramayı otomatik tetikler.
        /// </summary>
        partial void OnSelectedSupplierFilterChanged(BusinessPartner? value)
        {
            // The summary is raised before the initialisation guard, so it reflects the supplier
            // even when no search is started.
            OnPropertyChanged(nameof(ActiveFilterSummary));

            if (_isInitializingFilters) return;
            CurrentPage = 1;
            _ = SearchAsync();
        }

        #endregion

        #endregion
    }
}
