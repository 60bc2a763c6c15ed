/*
 * Configures the generic list page for document categories. The base query hides deleted rows,
 * search matches the name and rows are ordered by SortOrder. New, copied and validated entities
 * come from the overrides below.
 */
using System.Linq.Expressions;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Document;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Document;

/// <summary>
/// Doküman kategorileri: names and sort order, listed by SortOrder then name; added, changed and
/// set passive in the modal form.
/// </summary>
public partial class DocumentCategoriesViewModel : ModernListPageViewModel<DocumentCategory>
{
    public override string RequiredPermissionCode => "DOC.CATEGORIES.VIEW";

    public DocumentCategoriesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Doküman Kategorileri", "Doküman kategori tanımları", "FolderMultiple")
    {
        // Marked as loaded at once, since this class loads no lookups.
        IsLookupsLoaded = true;
    }

    protected override Task LoadStatisticsAsync()
    {
        // The flag is set before the base call, so it is already true even if the statistics load
        // fails.
        IsDataInitialized = true;
        return base.LoadStatisticsAsync();
    }

    protected override IQueryable<DocumentCategory> GetBaseQuery(CyriviaDbContext context) =>
        context.DocumentCategories.AsNoTracking().Where(c => !c.IsDeleted);

    /// <summary>
    /// Both sides are lowered, so the name match ignores case.
    /// </summary>
    protected override IQueryable<DocumentCategory> ApplySearchFilter(IQueryable<DocumentCategory> query, string searchText) =>
        query.Where(c => c.Name.ToLower().Contains(searchText.ToLower()));

    protected override Expression<Func<DocumentCategory, object>> GetDefaultOrderExpression() => c => c.SortOrder;

    protected override DocumentCategory CreateNewEntity() => new() { IsActive = true };

    /// <summary>
    /// The copy carries only Id, Name, SortOrder and IsActive; every other property of the new
    /// instance keeps its default.
    /// </summary>
    protected override DocumentCategory CloneEntity(DocumentCategory source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        SortOrder = source.SortOrder,
        IsActive = source.IsActive
    };

    protected override bool ValidateEntity(DocumentCategory entity)
    {
        // A name that is empty or only whitespace is rejected with an error.
        if (!string.IsNullOrWhiteSpace(entity.Name)) return true;
        SetError("Kategori adı boş olamaz!");
        return false;
    }
}
