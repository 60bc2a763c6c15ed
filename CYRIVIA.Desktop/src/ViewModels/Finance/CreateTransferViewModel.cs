using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Yeni virman formu (alt sayfa): virman listesinin düzenleme kartını tek başına açar; kaydedilen
/// virman taslak olarak listeye düşer.
/// </summary>
public partial class CreateTransferViewModel : TransfersViewModel
{
    public CreateTransferViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory)
    {
        PageTitle = Title = "Yeni Virman";
        NewCommand.Execute(null);
        _ = LoadDataCommand.ExecuteAsync(null);
    }
}
