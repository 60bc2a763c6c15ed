using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Çek Yönetimi ViewModel
/// </summary>
public partial class ChecksViewModel : ModernListPageViewModel<Check>
{
    protected override async Task LoadLookupsAsync()
    {
        try
        {
            // The context is opened and disposed with no query, so this page loads no lookup data;
            // a failure to open it still reaches SetError.
            using var context = await _contextFactory.CreateDbContextAsync();
        }
        catch (Exception ex)
        {
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }
}
