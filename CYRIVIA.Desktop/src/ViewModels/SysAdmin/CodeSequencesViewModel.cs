/*
 * Backs the administration screen for document-number series (CodeSequence rows) on top of
 * CrudViewModel, which supplies Items, EditingItem, paging, search and save. The constructor fills
 * the document-type list, starts the first load and subscribes to EditingItem changes so the type
 * picker and the number preview follow whichever record is being edited. NewRecord and EditRecord
 * store a copy of the edited record, which HasUnsavedChanges and GetChangeDetails compare against.
 * The set-default, reset and seed commands each open their own DbContext, write their changes
 * (with an audit entry when rows change), save once and reload, and every reload recomputes the
 * summary counters.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Application.DTOs.System;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

public partial class CodeSequencesViewModel : CrudViewModel<CodeSequence>
{
    /// <summary>
    /// Type list for the pickers, built once from DocumentTypes.GetAll in the constructor;
    /// LoadDocumentTypes replaces the whole collection rather than editing it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DocumentTypeItem> _documentTypeItems = new();

    /// <summary>
    /// Grid filter; a change runs OnSelectedDocumentTypeFilterChanged, and GetBaseQuery reads it on
    /// every load, with null meaning no type filter.
    /// </summary>
    [ObservableProperty]
    private DocumentTypeItem? _selectedDocumentTypeFilter;

    /// <summary>
    /// Type chosen in the editor; OnSelectedDocumentTypeChanged copies its Code into
    /// EditingItem.DocumentType, and SaveAsync copies it again just before saving.
    /// </summary>
    [ObservableProperty]
    private DocumentTypeItem? _selectedDocumentType;

    /// <summary>
    /// Text from EditingItem.PeekNextNumber, set only by UpdatePreview; empty whenever nothing is
    /// being edited.
    /// </summary>
    [ObservableProperty]
    private string _previewNumber = string.Empty;

    /// <summary>
    /// Number of loaded Items flagged IsDefault; set only by UpdateStatistics.
    /// </summary>
    [ObservableProperty]
    private int _defaultCount;

    /// <summary>
    /// Number of different DocumentType values among the loaded Items.
    /// </summary>
    [ObservableProperty]
    private int _distinctDocTypeCount;

    /// <summary>
    /// Sum of CurrentNumber over the loaded Items, held as long.
    /// </summary>
    [ObservableProperty]
    private long _totalGenerated;

    /// <summary>
    /// Copy of EditingItem taken right after NewRecord or EditRecord; stays null until one of them
    /// runs, and while null both change checks report nothing.
    /// </summary>
    private CodeSequence? _originalSnapshot;

    /// <summary>
    /// Permission code string that this screen returns to the base class.
    /// </summary>
    public override string RequiredPermissionCode => "SYS.CODESEQ.VIEW";

    public override bool SupportsDuplicate => true;

    /// <summary>
    /// Title, subtitle and icon name are passed to the base; the base holds the context factory
    /// that the commands below use as _contextFactory.
    /// </summary>
    public CodeSequencesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Kod Sıraları", "Belge numarası serilerini yönetin", "Counter")
    {
        // Runs before anything sets EditingItem, so the handler below can already match the edited
        // record's type against this list.
        LoadDocumentTypes();
        // Started without awaiting: the constructor returns before the data arrives, and any
        // exception from this task is not observed here.
        _ = InitializeAsync();

        PropertyChanged += (s, e) =>
        {
            // Reacts only to EditingItem, the property the base sets when a record is opened,
            // created or closed.
            if (e.PropertyName == nameof(EditingItem))
            {
                if (EditingItem != null)
                {
                    // Looks the record's type up by Code; no match yields null. A non-null result
                    // triggers OnSelectedDocumentTypeChanged, which writes the same code back and
                    // refreshes the preview.
                    SelectedDocumentType = DocumentTypeItems.FirstOrDefault(d => d.Code == EditingItem.DocumentType);
                }
                // Also runs when EditingItem becomes null, which clears the preview.
                UpdatePreview();
            }
        };
    }

    partial void OnSelectedDocumentTypeFilterChanged(DocumentTypeItem? value)
    {
        // Re-runs the search so GetBaseQuery sees the new filter; the returned task is not awaited
        // here.
        SearchAsync();
    }

    partial void OnSelectedDocumentTypeChanged(DocumentTypeItem? value)
    {
        // A null selection leaves the record's DocumentType as it was; only the preview is
        // refreshed.
        if (value != null && EditingItem != null)
        {
            EditingItem.DocumentType = value.Code;
        }
        UpdatePreview();
    }

    [RelayCommand]
    private void RefreshPreview()
    {
        UpdatePreview();
    }

    private void LoadDocumentTypes()
    {
        // GetAll yields pairs whose first item is the code stored on the entity and whose second
        // is the display name.
        var types = DocumentTypes.GetAll()
            .Select(t => new DocumentTypeItem { Code = t.Item1, Name = t.Item2 })
            .ToList();
        DocumentTypeItems = new ObservableCollection<DocumentTypeItem>(types);
    }

    private void UpdatePreview()
    {
        if (EditingItem != null)
        {
            // The preview text comes entirely from the entity's own PeekNextNumber, using its
            // current prefix, suffix and counter settings.
            PreviewNumber = EditingItem.PeekNextNumber();
        }
        else
        {
            PreviewNumber = string.Empty;
        }
    }

    private void UpdateStatistics()
    {
        // Example: three loaded rows, two of them default, with types EInvoice, EInvoice and
        // SalesOrder and counters 5, 10 and 0, give DefaultCount 2, DistinctDocTypeCount 2 and
        // TotalGenerated 15.
        DefaultCount = Items.Count(s => s.IsDefault);
        // Rows with a null DocumentType count as one more distinct value.
        DistinctDocTypeCount = Items.Select(s => s.DocumentType).Distinct().Count();
        TotalGenerated = Items.Sum(s => s.CurrentNumber);
    }

    /// <summary> Sayfa ilk acildiginda cağrilir; veriyi yükler. </summary>
    public override async Task InitializeAsync()
    {
        // Called from the constructor; it adds nothing beyond the load and counter refresh below.
        await LoadDataAsync();
    }

    /// <summary>
    /// Kayıtları yükleyip istatistikleri yeniler.
    /// </summary>
    protected override async Task LoadDataAsync()
    {
        // The base fills Items through GetBaseQuery, ApplySearchFilter and
        // GetDefaultOrderExpression, so the counters below must wait until it finishes.
        await base.LoadDataAsync();
        // Every reload in this class goes through this override, so the counters always match the
        // Items just loaded.
        UpdateStatistics();
    }

    protected override void NewRecord()
    {
        base.NewRecord();
        // The copy must be taken after base.NewRecord has set EditingItem; CloneEntity also moves
        // SelectedDocumentType to the record's type as a side effect.
        _originalSnapshot = CloneEntity(EditingItem!);
    }

    protected override void EditRecord()
    {
        base.EditRecord();
        // Same snapshot step for an existing record, so later comparisons start from the values as
        // opened.
        _originalSnapshot = CloneEntity(EditingItem!);
    }

    public bool HasUnsavedChanges()
    {
        // Nothing to compare when no record is open or no snapshot was taken.
        if (_originalSnapshot == null || EditingItem == null) return false;

        // Checks the same sixteen fields as GetChangeDetails, so it is true exactly when that list
        // would be non-empty; Id, LastResetYear and LastResetMonth are copied into the snapshot
        // but not compared.
        return EditingItem.Code != _originalSnapshot.Code ||
               EditingItem.Name != _originalSnapshot.Name ||
               EditingItem.Description != _originalSnapshot.Description ||
               EditingItem.DocumentType != _originalSnapshot.DocumentType ||
               EditingItem.Prefix != _originalSnapshot.Prefix ||
               EditingItem.Suffix != _originalSnapshot.Suffix ||
               EditingItem.CurrentNumber != _originalSnapshot.CurrentNumber ||
               EditingItem.NumberLength != _originalSnapshot.NumberLength ||
               EditingItem.IncrementBy != _originalSnapshot.IncrementBy ||
               EditingItem.ResetOnYear != _originalSnapshot.ResetOnYear ||
               EditingItem.ResetOnMonth != _originalSnapshot.ResetOnMonth ||
               EditingItem.IncludeYear != _originalSnapshot.IncludeYear ||
               EditingItem.IncludeMonth != _originalSnapshot.IncludeMonth ||
               EditingItem.IsDefault != _originalSnapshot.IsDefault ||
               EditingItem.Priority != _originalSnapshot.Priority ||
               EditingItem.IsActive != _originalSnapshot.IsActive;
    }

    /// <summary>
    /// Builds one entry per changed field, labelled with the Turkish names shown to the user,
    /// holding old and new values as text; with no snapshot or no open record the list is empty.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null || EditingItem == null) return changes;

        // Values are compared before null is turned into an empty string, so a Description going
        // from null to "" still produces an entry whose two sides both show as empty.
        void AddChange(string @field, string? oldVal, string? newVal)
        {
            // Equal values add nothing, which keeps the list down to real changes.
            if (oldVal != newVal)
                changes.Add(new ChangeDetail(@field, oldVal ?? "", newVal ?? ""));
        }

        AddChange("Kod", _originalSnapshot.Code, EditingItem.Code);
        AddChange("Ad", _originalSnapshot.Name, EditingItem.Name);
        AddChange("Aciklama", _originalSnapshot.Description, EditingItem.Description);
        AddChange("Belge Tipi", _originalSnapshot.DocumentType, EditingItem.DocumentType);
        AddChange("On Ek", _originalSnapshot.Prefix, EditingItem.Prefix);
        AddChange("Son Ek", _originalSnapshot.Suffix, EditingItem.Suffix);
        // Numbers and flags are compared as their ToString text, e.g. CurrentNumber 0 changed to
        // 12 gives an entry "0" to "12".
        AddChange("Mevcut Numara", _originalSnapshot.CurrentNumber.ToString(), EditingItem.CurrentNumber.ToString());
        AddChange("Numara Uzunlugu", _originalSnapshot.NumberLength.ToString(), EditingItem.NumberLength.ToString());
        AddChange("Artis Miktari", _originalSnapshot.IncrementBy.ToString(), EditingItem.IncrementBy.ToString());
        AddChange("Yil Sifirla", _originalSnapshot.ResetOnYear.ToString(), EditingItem.ResetOnYear.ToString());
        AddChange("Ay Sifirla", _originalSnapshot.ResetOnMonth.ToString(), EditingItem.ResetOnMonth.ToString());
        AddChange("Yil Dahil", _originalSnapshot.IncludeYear.ToString(), EditingItem.IncludeYear.ToString());
        AddChange("Ay Dahil", _originalSnapshot.IncludeMonth.ToString(), EditingItem.IncludeMonth.ToString());
        AddChange("Varsayilan", _originalSnapshot.IsDefault.ToString(), EditingItem.IsDefault.ToString());
        AddChange("Oncelik", _originalSnapshot.Priority.ToString(), EditingItem.Priority.ToString());
        AddChange("Aktif", _originalSnapshot.IsActive.ToString(), EditingItem.IsActive.ToString());

        return changes;
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Assigning null also runs OnSelectedDocumentTypeFilterChanged, which starts a search of
        // its own alongside the load below.
        SelectedDocumentTypeFilter = null;
        SearchText = string.Empty;
        // Back to the first page so the cleared result set is not shown from a later page that may
        // no longer exist.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    protected override IQueryable<CodeSequence> GetBaseQuery(CyriviaDbContext context)
    {
        // Start of every list query; ApplySearchFilter and the default ordering are applied to
        // what this returns.
        IQueryable<CodeSequence> query = context.CodeSequences.AsQueryable();

        if (SelectedDocumentTypeFilter != null)
        {
            // The lambda reads SelectedDocumentTypeFilter.Code when Entity Framework translates
            // the query, which is why the null check above must come first.
            query = query.Where(s => s.DocumentType == SelectedDocumentTypeFilter.Code);
        }

        return query;
    }

    protected override IQueryable<CodeSequence> ApplySearchFilter(IQueryable<CodeSequence> query, string searchText)
        => query.Where(s => s.Code.Contains(searchText) || s.Name.Contains(searchText));

    protected override Expression<Func<CodeSequence, object>> GetDefaultOrderExpression()
    {
        // Rows are listed grouped by document type unless another order applies.
        return s => s.DocumentType;
    }

    protected override CodeSequence CreateNewEntity()
    {
        // Defaults for a new series: counter 0, four-digit numbers, step 1, active, and a priority
        // one past the number of loaded Items (7 loaded gives 8).
        var entity = new CodeSequence
        {
            IsActive = true,
            NumberLength = 4,
            IncrementBy = 1,
            CurrentNumber = 0,
            Priority = Items.Count + 1
        };

        // Starts the new record on the first listed type; with an empty list DocumentType stays
        // unset and ValidateEntity rejects the save.
        SelectedDocumentType = DocumentTypeItems.FirstOrDefault();
        if (SelectedDocumentType != null)
        {
            entity.DocumentType = SelectedDocumentType.Code;
        }

        return entity;
    }

    protected override CodeSequence CloneEntity(CodeSequence source)
    {
        // Copies every persisted field including Id and the last-reset year and month, so the copy
        // can serve as the unchanged snapshot.
        var clone = new CodeSequence
        {
            Id = source.Id,
            Code = source.Code,
            Name = source.Name,
            Description = source.Description,
            DocumentType = source.DocumentType,
            Prefix = source.Prefix,
            Suffix = source.Suffix,
            CurrentNumber = source.CurrentNumber,
            NumberLength = source.NumberLength,
            IncrementBy = source.IncrementBy,
            ResetOnYear = source.ResetOnYear,
            ResetOnMonth = source.ResetOnMonth,
            IncludeYear = source.IncludeYear,
            IncludeMonth = source.IncludeMonth,
            LastResetYear = source.LastResetYear,
            LastResetMonth = source.LastResetMonth,
            IsDefault = source.IsDefault,
            Priority = source.Priority,
            IsActive = source.IsActive
        };

        // Side effect: the editor's type picker moves to the source's type, or to null when that
        // code is not listed.
        SelectedDocumentType = DocumentTypeItems.FirstOrDefault(d => d.Code == source.DocumentType);

        return clone;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, which is reported through SetError; only
    /// one message is shown at a time.
    /// </summary>
    protected override bool ValidateEntity(CodeSequence entity)
    {
        if (string.IsNullOrWhiteSpace(entity.Code))
        {
            SetError("Kod boş olamaz.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.Name))
        {
            SetError("Ad boş olamaz.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.DocumentType))
        {
            SetError("Belge tipi seçilmelidir.");
            return false;
        }

        // Length must be 1 to 10 inclusive: 4 passes, 0 and 11 fail.
        if (entity.NumberLength < 1 || entity.NumberLength > 10)
        {
            SetError("Numara uzunluğu 1 ile 10 arasında olmalıdır.");
            return false;
        }

        // A step of 0 or below is rejected, so each issued number moves the counter up by at least
        // 1.
        if (entity.IncrementBy < 1)
        {
            SetError("Artış miktarı en az 1 olmalıdır.");
            return false;
        }

        return true;
    }

    protected override async Task SaveAsync()
    {
        // The picker's choice overrides whatever DocumentType the record holds, right before the
        // base validates and stores it.
        if (SelectedDocumentType != null)
        {
            EditingItem!.DocumentType = SelectedDocumentType.Code;
        }
        await base.SaveAsync();
    }

    [RelayCommand]
    private async Task SetDefaultAsync(CodeSequence? sequence)
    {
        // Called from a grid row; a null argument does nothing.
        if (sequence == null) return;

        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            // Loads every default row of the same type, which may include the target itself, so
            // all of them can be cleared first.
            var currentDefaults = await context.CodeSequences
                .Where(s => s.DocumentType == sequence.DocumentType && s.IsDefault)
                .ToListAsync();

            foreach (var item in currentDefaults)
            {
                item.IsDefault = false;
            }

            // FindAsync returns the already tracked instance when the target was among the rows
            // above, so this true overrides the false set in the loop and one default per type
            // remains.
            var dbSequence = await context.CodeSequences.FindAsync(sequence.Id);
            // If the row no longer exists, the other defaults are still cleared and saved.
            if (dbSequence != null)
            {
                dbSequence.IsDefault = true;
            }

            // AUDIT: Varsayilan seri degisikligi (KRITIK)
            context.Denetle(
                "Sistem", "Update", "CodeSequence",
                sequence.Id,
                $"Varsayılan seri değişti: {DocumentTypes.GetDisplayName(sequence.DocumentType)} → '{sequence.Code}'",
                onem: "CRITICAL");

            // One SaveChangesAsync commits the clearing, the new default and the audit entry
            // together.
            await context.SaveChangesAsync();

            // Reload so the grid and the default counter show the new default.
            await LoadDataAsync();

            System.Windows.MessageBox.Show(
                $"'{sequence.Code}' serisi {DocumentTypes.GetDisplayName(sequence.DocumentType)} için varsayılan olarak ayarlandı.",
                "Başarılı",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure from the context, query or save ends up here as a screen error;
            // IsLoading is reset in finally either way.
            SetError("Varsayılan ayarlanırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ResetSequenceAsync(CodeSequence? sequence)
    {
        if (sequence == null) return;

        // Asks for confirmation with the current counter shown; nothing touches the database
        // unless the user answers Yes.
        var confirm = System.Windows.MessageBox.Show(
            $"'{sequence.Code}' serisinin numarasını sıfırlamak istediğinizden emin misiniz?\n\n" +
            $"Mevcut numara: {sequence.CurrentNumber}",
            "Sıfırlama Onayı",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            var dbSequence = await context.CodeSequences.FindAsync(sequence.Id);
            if (dbSequence != null)
            {
                // Counter goes back to 0, and the reset year and month are stamped from the local
                // clock.
                dbSequence.CurrentNumber = 0;
                dbSequence.LastResetYear = DateTime.Now.Year;
                dbSequence.LastResetMonth = DateTime.Now.Month;

                // AUDIT: Sayac sifirlama (KRITIK)
                context.Denetle(
                    "Sistem", "Update", "CodeSequence",
                    dbSequence.Id,
                    $"Sayaç sıfırlandı: '{dbSequence.Code}' — mevcut numara {sequence.CurrentNumber} → 0",
                    onem: "CRITICAL");

                // Saves only when the row was found; when it was not, nothing is written, yet the
                // reload and the message below still run.
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();

            System.Windows.MessageBox.Show(
                $"'{sequence.Code}' serisi sıfırlandı.",
                "Başarılı",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetError("Sıfırlama sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task GenerateDefaultSequencesAsync()
    {
        // Confirmation first; the message tells the user that series whose code already exists are
        // left untouched.
        var confirm = System.Windows.MessageBox.Show(
            "Varsayılan kod serileri oluşturulacak. Mevcut aynı kodlu seriler güncellenmeyecektir.\n\n" +
            "Devam etmek istiyor musunuz?",
            "Varsayılan Seriler",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            // A fresh set of 26 template entities is built for each run, so each one can be
            // tracked and inserted.
            var defaultSequences = GetDefaultSequences();
            // Loads every stored code; the in-memory Contains below compares them exactly, so "so"
            // and "SO" count as different codes.
            var existingCodes = await context.CodeSequences.Select(s => s.Code).ToListAsync();

            // Filtering by Code only: if "SO" already exists, the other 25 templates are added,
            // whatever its stored settings are.
            var newSequences = defaultSequences
                .Where(s => !existingCodes.Contains(s.Code))
                .ToList();

            if (newSequences.Any())
            {
                // The audit entry carries no record id because several rows are created at once.
                context.CodeSequences.AddRange(newSequences);

                // AUDIT: Varsayilan seriler olusturuldu
                context.Denetle(
                    "Sistem", "Create", "CodeSequence",
                    null,
                    $"Varsayılan kod serileri oluşturuldu: {newSequences.Count} yeni seri",
                    onem: "INFO");

                await context.SaveChangesAsync();
                System.Windows.MessageBox.Show(
                    $"{newSequences.Count} adet yeni seri oluşturuldu.",
                    "Başarılı",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Tüm varsayılan seriler zaten mevcut.",
                    "Bilgi",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }

            // Reloads in both branches so the grid and counters reflect the database.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Varsayılan seriler oluşturulurken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Template series in groups: master-data codes without a year, yearly-reset documents,
    /// warehouse and stock, batch and lot, contracts and quotes, and three electronic-document
    /// types. Each type has exactly one IsDefault entry; the three electronic types each get a main
    /// series with priority 1 as default and two spares with priorities 2 and 3. Only the batch
    /// template resets monthly and includes the month as well as the year.
    /// </summary>
    private static List<CodeSequence> GetDefaultSequences()
    {
        return new List<CodeSequence>
        {
            // === TEMEL TANIMLAR ===
            new CodeSequence { Code = "PL", Name = "Fiyat Listesi", DocumentType = "PriceList", Prefix = "PL-", NumberLength = 4, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "UL", Name = "Ürün Listesi", DocumentType = "ProductList", Prefix = "UL-", NumberLength = 4, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "PRD", Name = "Ürün Kodu", DocumentType = "Product", Prefix = "PRD", NumberLength = 6, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "CUS", Name = "Müşteri No", DocumentType = "Customer", Prefix = "CUS-", NumberLength = 5, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "SUP", Name = "Satıcı No", DocumentType = "Supplier", Prefix = "SUP-", NumberLength = 5, IsDefault = true, IsActive = true },

            // === YIL BAŞI SIFIRLAMALI ===
            new CodeSequence { Code = "SO", Name = "Satış Siparişi", DocumentType = "SalesOrder", Prefix = "SO", IncludeYear = true, NumberLength = 5, ResetOnYear = true, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "PO", Name = "Satın Alma Siparişi", DocumentType = "PurchaseOrder", Prefix = "PO", IncludeYear = true, NumberLength = 5, ResetOnYear = true, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "DN", Name = "İrsaliye", DocumentType = "DeliveryNote", Prefix = "DN", IncludeYear = true, NumberLength = 6, ResetOnYear = true, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "SF", Name = "Satış Faturası", DocumentType = "SalesInvoice", Prefix = "SF", IncludeYear = true, NumberLength = 6, ResetOnYear = true, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "AF", Name = "Alış Faturası", DocumentType = "PurchaseInvoice", Prefix = "AF", IncludeYear = true, NumberLength = 6, ResetOnYear = true, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "UE", Name = "Üretim Emri", DocumentType = "ProductionOrder", Prefix = "UE", IncludeYear = true, NumberLength = 5, ResetOnYear = true, IsDefault = true, IsActive = true },

            // === DEPO VE STOK ===
            new CodeSequence { Code = "WH", Name = "Depo Kodu", DocumentType = "Warehouse", Prefix = "WH-", NumberLength = 3, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "ST", Name = "Stok Transfer", DocumentType = "StockTransfer", Prefix = "ST", IncludeYear = true, NumberLength = 5, ResetOnYear = true, IsDefault = true, IsActive = true },

            // === BATCH/LOT ===
            new CodeSequence { Code = "BTH", Name = "Parti No", DocumentType = "Batch", Prefix = "B", IncludeYear = true, IncludeMonth = true, NumberLength = 4, ResetOnMonth = true, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "LOT", Name = "Lot No", DocumentType = "Lot", Prefix = "L", IncludeYear = true, NumberLength = 6, ResetOnYear = true, IsDefault = true, IsActive = true },

            // === SÖZLEŞME/TEKLİF ===
            new CodeSequence { Code = "SZL", Name = "Sözleşme No", DocumentType = "Contract", Prefix = "SZL", IncludeYear = true, NumberLength = 5, ResetOnYear = true, IsDefault = true, IsActive = true },
            new CodeSequence { Code = "TKL", Name = "Teklif No", DocumentType = "Quotation", Prefix = "TKL", IncludeYear = true, NumberLength = 5, ResetOnYear = true, IsDefault = true, IsActive = true },

            // === E-DÖNÜŞÜM ===
            new CodeSequence { Code = "KIR", Name = "Nova e-İrsaliye Ana Seri", DocumentType = "EDispatch", Prefix = "KIR", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = true, Priority = 1, IsActive = true },
            new CodeSequence { Code = "KI2", Name = "Nova e-İrsaliye Yedek 1", DocumentType = "EDispatch", Prefix = "KI2", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = false, Priority = 2, IsActive = true },
            new CodeSequence { Code = "KI3", Name = "Nova e-İrsaliye Yedek 2", DocumentType = "EDispatch", Prefix = "KI3", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = false, Priority = 3, IsActive = true },
            new CodeSequence { Code = "KFT", Name = "Nova e-Fatura Ana Seri", DocumentType = "EInvoice", Prefix = "KFT", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = true, Priority = 1, IsActive = true },
            new CodeSequence { Code = "KF2", Name = "Nova e-Fatura Yedek 1", DocumentType = "EInvoice", Prefix = "KF2", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = false, Priority = 2, IsActive = true },
            new CodeSequence { Code = "KF3", Name = "Nova e-Fatura Yedek 2", DocumentType = "EInvoice", Prefix = "KF3", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = false, Priority = 3, IsActive = true },
            new CodeSequence { Code = "KAR", Name = "Nova e-Arşiv Ana Seri", DocumentType = "EArchive", Prefix = "KAR", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = true, Priority = 1, IsActive = true },
            new CodeSequence { Code = "KA2", Name = "Nova e-Arşiv Yedek 1", DocumentType = "EArchive", Prefix = "KA2", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = false, Priority = 2, IsActive = true },
            new CodeSequence { Code = "KA3", Name = "Nova e-Arşiv Yedek 2", DocumentType = "EArchive", Prefix = "KA3", IncludeYear = true, NumberLength = 9, IncrementBy = 1, ResetOnYear = true, IsDefault = false, Priority = 3, IsActive = true }
        };
    }
}
