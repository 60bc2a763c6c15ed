/*
 * Backs a WPF document list page built on a generic list page base. It loads active categories for
 * filtering and counts documents by status for four statistic tiles. It narrows the list by search
 * text, status, access level and category. Every database step opens its own short-lived context
 * from the factory, and reads use no tracking. Selecting a row loads that document's versions, and
 * status commands move documents from Draft to Pending and then to Approved or Rejected, or to
 * Archived from any status, each followed by a list reload.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Document;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using DocumentEntity = CYRIVIA.Domain.Entities.Document.Document;

namespace CYRIVIA.Desktop.ViewModels.Document
{
    /// <summary>
    /// Doküman Listesi ViewModel
    /// </summary>
    public partial class DocumentsViewModel : ModernListPageViewModel<DocumentEntity>
    {
        #region Properties

        /// <summary>
        /// Holds the message from the last successful create, update, delete or status change, for
        /// display on the page.
        /// </summary>
        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Filled by LoadLookupsAsync with active categories ordered by SortOrder and then Name;
        /// the whole collection is replaced rather than changed in place, so bindings see a single
        /// property change.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DocumentCategory> _categories = new();

        /// <summary>
        /// Versions of the selected document, highest VersionNumber first; replaced on each load
        /// and cleared when the selection becomes null.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DocumentVersion> _selectedDocumentVersions = new();

        // Filters
        [ObservableProperty]
        private DocumentStatus? _filterStatus;

        /// <summary>
        /// Null means no access-level filter; a value makes ApplyAdvancedFilters keep only exact
        /// matches.
        /// </summary>
        [ObservableProperty]
        private AccessLevel? _filterAccessLevel;

        /// <summary>
        /// Category filter; ApplyAdvancedFilters compares only its Id against the document's
        /// CategoryId.
        /// </summary>
        [ObservableProperty]
        private DocumentCategory? _selectedCategory;

        /// <summary>
        /// Every declared DocumentStatus value, for binding to a filter picker; a new array is
        /// built on each read.
        /// </summary>
        public Array StatusOptions => Enum.GetValues(typeof(DocumentStatus));
        public Array AccessLevelOptions => Enum.GetValues(typeof(AccessLevel));

        /// <summary>
        /// Generated change hook: each new status filter starts a search, and its task is not
        /// awaited, so the setter returns before the search ends.
        /// </summary>
        partial void OnFilterStatusChanged(DocumentStatus? value)
        {
            SearchAsync();
        }

        /// <summary>
        /// Same pattern as the status hook: a new access-level filter starts a search that is not
        /// awaited.
        /// </summary>
        partial void OnFilterAccessLevelChanged(AccessLevel? value)
        {
            SearchAsync();
        }

        /// <summary>
        /// Same pattern for the category filter; setting it to null also starts a search, which
        /// then runs without a category condition.
        /// </summary>
        partial void OnSelectedCategoryChanged(DocumentCategory? value)
        {
            SearchAsync();
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Passes the page title, subtitle and icon key to the base, then sets four statistic tiles
        /// as label, icon and colour triples. The tile order matches Statistic1Count to
        /// Statistic4Count in LoadStatisticsAsync: total, draft, pending, approved. InitializeAsync
        /// is started without awaiting, so the constructor returns before loading completes.
        /// </summary>
        public DocumentsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
            : base(contextFactory, serviceProvider,
                   "Doküman Yönetimi",
                   "Doküman arşivi ve versiyon kontrolü",
                   "FileDocumentMultiple")
        {
            ConfigureStatistics("Toplam Doküman", "FileDocumentMultiple", "#E6F0FA",
                "Taslak", "FileDocumentEditOutline", "#FEF3C7",
                "Onay Bekliyor", "FileClockOutline", "#F3E8FF",
                "Onaylanmış", "FileCheckOutline", "#DCFCE7");

            InitializeAsync();
        }

        #endregion

        #region ModernListPageViewModel Overrides

        public override string RequiredPermissionCode => "DOC.DOCUMENTS.VIEW";

        protected override async Task LoadLookupsAsync()
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Only active categories are offered, so an inactive category cannot be picked as
                // a filter even if documents still reference it.
                var categories = await context.DocumentCategories
                    .AsNoTracking()
                    .Where(c => c.IsActive)
                    .OrderBy(c => c.SortOrder)
                    .ThenBy(c => c.Name)
                    .ToListAsync();

                Categories = new ObservableCollection<DocumentCategory>(categories);
            }
            catch (Exception ex)
            {
                // A failure is reported through SetError and not rethrown; Categories keeps its
                // previous contents.
                SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
            }
        }

        protected override async Task LoadStatisticsAsync()
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                // The same no-tracking query is reused for four separate COUNT queries, one
                // round-trip each. They are not one snapshot, so the totals can drift apart if
                // documents change between calls.
                var allDocs = context.Documents.AsNoTracking();
                Statistic1Count = await allDocs.CountAsync();
                Statistic2Count = await allDocs.CountAsync(d => d.Status == DocumentStatus.Draft);
                Statistic3Count = await allDocs.CountAsync(d => d.Status == DocumentStatus.Pending);
                Statistic4Count = await allDocs.CountAsync(d => d.Status == DocumentStatus.Approved);
            }
            catch
            {
                // Statistics loading failed silently
            }
        }

        /// <summary>
        /// Both sides are lower-cased so matching ignores letter case: a search for "rap" matches a
        /// Title of "Rapor". A row matches when the text appears in its number, title or keywords;
        /// the null check keeps documents without keywords from failing the condition.
        /// </summary>
        protected override IQueryable<DocumentEntity> ApplySearchFilter(IQueryable<DocumentEntity> query, string searchText)
        {
            var s = searchText.ToLower();
            return query.Where(d => d.DocumentNumber.ToLower().Contains(s) || d.Title.ToLower().Contains(s)
                                    || (d.Keywords != null && d.Keywords.ToLower().Contains(s)));
        }

        /// <summary>
        /// Set filters are combined with AND and unset ones add nothing. Example: status Draft plus
        /// a category with Id 3 keeps only drafts whose CategoryId is 3.
        /// </summary>
        protected override IQueryable<DocumentEntity> ApplyAdvancedFilters(IQueryable<DocumentEntity> query)
        {
            if (FilterStatus.HasValue)
                query = query.Where(d => d.Status == FilterStatus.Value);

            if (FilterAccessLevel.HasValue)
                query = query.Where(d => d.AccessLevel == FilterAccessLevel.Value);

            if (SelectedCategory != null)
                query = query.Where(d => d.CategoryId == SelectedCategory.Id);

            return query;
        }

        /// <summary>
        /// Each filter that held a value fires its change hook when nulled, so up to three searches
        /// start before the base clear runs.
        /// </summary>
        protected override Task ClearFiltersAsync()
        {
            FilterStatus = null;
            FilterAccessLevel = null;
            SelectedCategory = null;

            return base.ClearFiltersAsync();
        }

        /// <summary>
        /// Category and CurrentVersion are loaded in the same query as each row, so the list can
        /// show them after the context is disposed.
        /// </summary>
        protected override IQueryable<DocumentEntity> GetBaseQuery(CyriviaDbContext context)
        {
            return context.Documents
                .Include(d => d.Category)
                .Include(d => d.CurrentVersion)
                .AsNoTracking();
        }

        /// <summary>
        /// Generated numbers put the date first, so this order also groups documents by creation
        /// day.
        /// </summary>
        protected override Expression<Func<DocumentEntity, object>> GetDefaultOrderExpression()
            => d => d.DocumentNumber;

        /// <summary>
        /// New documents start as Draft with Internal access and version number 1. Title is empty
        /// and CategoryId is left unset, so ValidateEntity rejects a save until both are filled in.
        /// </summary>
        protected override DocumentEntity CreateNewEntity()
        {
            return new DocumentEntity
            {
                DocumentNumber = GenerateDocumentNumber(),
                Title = string.Empty,
                Status = DocumentStatus.Draft,
                AccessLevel = AccessLevel.Internal,
                CurrentVersionNumber = 1,
                IsActive = true
            };
        }

        /// <summary>
        /// Copies the scalar fields into a separate instance, so edits to the copy leave the list
        /// item unchanged; navigation properties such as Category and Versions are not copied.
        /// </summary>
        protected override DocumentEntity CloneEntity(DocumentEntity source)
        {
            return new DocumentEntity
            {
                Id = source.Id,
                DocumentNumber = source.DocumentNumber,
                Title = source.Title,
                Description = source.Description,
                CategoryId = source.CategoryId,
                Status = source.Status,
                AccessLevel = source.AccessLevel,
                CurrentVersionNumber = source.CurrentVersionNumber,
                CurrentVersionId = source.CurrentVersionId,
                Keywords = source.Keywords,
                ExternalReference = source.ExternalReference,
                SourceModule = source.SourceModule,
                SourceDocumentId = source.SourceDocumentId,
                ExpiryDate = source.ExpiryDate,
                ReviewDate = source.ReviewDate,
                OwnerId = source.OwnerId,
                IsActive = source.IsActive
            };
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so only one error shows at a time; a
        /// title of only whitespace counts as missing.
        /// </summary>
        protected override bool ValidateEntity(DocumentEntity entity)
        {
            if (string.IsNullOrWhiteSpace(entity.Title))
            {
                SetError("Doküman başlığı zorunludur.");
                return false;
            }

            // A missing CategoryId, or one of zero or less, counts as no category chosen.
            if (entity.CategoryId is not > 0)
            {
                SetError("Kategori seçimi zorunludur.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// SelectedItem belongs to the base class, so its changes are caught here. The base call
        /// runs first so other listeners are notified; the version load is started without
        /// awaiting.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName == nameof(SelectedItem))
            {
                if (SelectedItem != null)
                    _ = LoadDocumentVersionsAsync(SelectedItem.Id);
                else
                    SelectedDocumentVersions.Clear();
            }
        }

        #endregion

        #region Data Loading

        /// <summary>
        /// Reads all version rows for the given document in a fresh context and replaces
        /// SelectedDocumentVersions in one assignment; errors go through SetError.
        /// </summary>
        private async Task LoadDocumentVersionsAsync(int documentId)
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                var versions = await context.DocumentVersions
                    .Where(v => v.DocumentId == documentId)
                    .OrderByDescending(v => v.VersionNumber)
                    .AsNoTracking()
                    .ToListAsync();

                SelectedDocumentVersions = new ObservableCollection<DocumentVersion>(versions);
            }
            catch (Exception ex)
            {
                SetError($"Versiyon bilgisi yüklenirken hata: {ex.Message}");
            }
        }

        #endregion

        #region CRUD

        /// <summary>
        /// Approved documents cannot be opened for editing; every other status, including Pending
        /// and Rejected, goes on to the base edit.
        /// </summary>
        protected override void EditRecord()
        {
            if (SelectedItem == null) return;

            if (SelectedItem.Status == DocumentStatus.Approved)
            {
                SetError("Onaylanmış dokümanlar düzenlenemez. Yeni versiyon oluşturun.");
                return;
            }

            base.EditRecord();
        }

        /// <summary>
        /// A failed validation returns inside the try, so the finally block still resets IsLoading.
        /// </summary>
        protected override async Task SaveAsync()
        {
            try
            {
                if (!ValidateEntity(EditingItem)) return;

                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();

                // A new record is added as EditingItem itself. An update copies only the listed
                // editable fields onto the tracked row, so DocumentNumber, Status, OwnerId and the
                // version fields cannot be changed through this form.
                if (IsNewRecord)
                {
                    context.Documents.Add(EditingItem);
                    SuccessMessage = "Doküman başarıyla oluşturuldu.";
                }
                else
                {
                    var existing = await context.Documents.FindAsync(EditingItem.Id);
                    // If the row no longer exists, FindAsync returns null, nothing is written and
                    // the success message is still set.
                    if (existing != null)
                    {
                        existing.Title = EditingItem.Title;
                        existing.Description = EditingItem.Description;
                        existing.CategoryId = EditingItem.CategoryId;
                        existing.AccessLevel = EditingItem.AccessLevel;
                        existing.Keywords = EditingItem.Keywords;
                        existing.ExternalReference = EditingItem.ExternalReference;
                        existing.ExpiryDate = EditingItem.ExpiryDate;
                        existing.ReviewDate = EditingItem.ReviewDate;
                        existing.IsActive = EditingItem.IsActive;
                        // Stamped with local time from DateTime.Now.
                        existing.ModifiedDate = DateTime.Now;
                    }

                    SuccessMessage = "Doküman başarıyla güncellendi.";
                }

                await context.SaveChangesAsync();

                // The form closes only after a successful save; an exception skips this and leaves
                // it open with the error shown.
                IsEditing = false;
                await LoadDataAsync();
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

        /// <summary>
        /// Approved documents cannot be deleted; any other status needs a Yes in the confirmation
        /// box before anything is removed.
        /// </summary>
        protected override async Task DeleteSelectedAsync()
        {
            if (SelectedItem == null) return;

            if (SelectedItem.Status == DocumentStatus.Approved)
            {
                SetError("Onaylanmış dokümanlar silinemez.");
                return;
            }

            var result = System.Windows.MessageBox.Show(
                $"'{SelectedItem.Title}' dokümanını silmek istediğinizden emin misiniz?",
                "Silme Onayı",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                // Versions, tags and access entries are loaded with the document so the context
                // tracks them along with it when Remove is called.
                var item = await context.Documents
                    .Include(d => d.Versions)
                    .Include(d => d.Tags)
                    .Include(d => d.AccessList)
                    .FirstOrDefaultAsync(d => d.Id == SelectedItem.Id);

                if (item != null)
                {
                    context.Documents.Remove(item);
                    await context.SaveChangesAsync();
                    SuccessMessage = "Doküman başarıyla silindi.";
                }

                // The list reloads even when the row was already gone and nothing was deleted.
                await LoadDataAsync();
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

        #endregion

        #region Document-Specific Commands

        /// <summary>
        /// Moves a Draft document to Pending. The status check uses the in-memory SelectedItem, so
        /// the database row's current status is not checked again before writing.
        /// </summary>
        [RelayCommand]
        private async Task SubmitForApprovalAsync()
        {
            if (SelectedItem == null) return;

            if (SelectedItem.Status != DocumentStatus.Draft)
            {
                SetError("Sadece taslak dokümanlar onaya gönderilebilir.");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                // The row is fetched by key and only Status and ModifiedDate change; a missing row
                // skips the write but still reports success.
                var existing = await context.Documents.FindAsync(SelectedItem.Id);
                if (existing != null)
                {
                    existing.Status = DocumentStatus.Pending;
                    existing.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "Doküman onaya gönderildi.";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Onaya gönderme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Only Pending documents can be approved; once Approved, EditRecord and
        /// DeleteSelectedAsync refuse them.
        /// </summary>
        [RelayCommand]
        private async Task ApproveDocumentAsync()
        {
            if (SelectedItem == null) return;

            if (SelectedItem.Status != DocumentStatus.Pending)
            {
                SetError("Sadece onay bekleyen dokümanlar onaylanabilir.");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                var existing = await context.Documents.FindAsync(SelectedItem.Id);
                if (existing != null)
                {
                    // Same write pattern as submit: fetch by key, set status and timestamp, save,
                    // then reload.
                    existing.Status = DocumentStatus.Approved;
                    existing.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "Doküman onaylandı.";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Onaylama sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Moves a Pending document to Rejected; no command in this class moves a Rejected document
        /// back to Draft.
        /// </summary>
        [RelayCommand]
        private async Task RejectDocumentAsync()
        {
            if (SelectedItem == null) return;

            if (SelectedItem.Status != DocumentStatus.Pending)
            {
                SetError("Sadece onay bekleyen dokümanlar reddedilebilir.");
                return;
            }

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                var existing = await context.Documents.FindAsync(SelectedItem.Id);
                if (existing != null)
                {
                    existing.Status = DocumentStatus.Rejected;
                    existing.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "Doküman reddedildi.";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Reddetme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Has no status check, so any document, including Approved or already Archived ones, is
        /// set to Archived.
        /// </summary>
        [RelayCommand]
        private async Task ArchiveDocumentAsync()
        {
            if (SelectedItem == null) return;

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();
                var existing = await context.Documents.FindAsync(SelectedItem.Id);
                if (existing != null)
                {
                    existing.Status = DocumentStatus.Archived;
                    existing.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "Doküman arşivlendi.";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Arşivleme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds "DOC-", the current local date as eight digits, a dash, and the first eight
        /// characters of a new GUID in upper case; the result is not checked against existing
        /// numbers.
        /// </summary>
        private string GenerateDocumentNumber()
        {
            return $"DOC-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 8).ToUpper()}";
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// Maps each status to its Turkish display label; any value not listed yields an empty
        /// string.
        /// </summary>
        public static string GetStatusText(DocumentStatus status)
        {
            return status switch
            {
                DocumentStatus.Draft => "Taslak",
                DocumentStatus.Pending => "Onay Bekliyor",
                DocumentStatus.Approved => "Onaylanmış",
                DocumentStatus.Rejected => "Reddedilmiş",
                DocumentStatus.Archived => "Arşivlenmiş",
                DocumentStatus.Obsolete => "Geçersiz",
                _ => ""
            };
        }

        /// <summary>
        /// Maps each access level to its Turkish display label; any value not listed yields an
        /// empty string.
        /// </summary>
        public static string GetAccessLevelText(AccessLevel level)
        {
            return level switch
            {
                AccessLevel.Public => "Herkese Açık",
                AccessLevel.Internal => "Şirket İçi",
                AccessLevel.Confidential => "Gizli",
                AccessLevel.Restricted => "Kısıtlı",
                _ => ""
            };
        }

        #endregion
    }
}
