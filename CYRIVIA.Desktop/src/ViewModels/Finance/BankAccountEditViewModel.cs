using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Banka hesabı formu (alt sayfa): yeni hesap ya da <see cref="InitializeAsync"/> ile verilen
/// hesabın düzenlenmesi; kayıt banka hesapları listesinin kaydıyla yapılır.
/// </summary>
public partial class BankAccountEditViewModel : BankAccountsViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _factory;

    public BankAccountEditViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory)
    {
        _factory = contextFactory;
        PageTitle = Title = "Banka Hesabı";
        NewCommand.Execute(null);
    }

    public async Task InitializeAsync(int id)
    {
        await using var ctx = await _factory.CreateDbContextAsync();
        var account = await ctx.BankAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id);
        if (account is null) return;
        EditingAccount = account;
        IsEditing = true;
    }
}
