using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Security;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services;

/// <summary>The desktop session: who is signed in.</summary>
public interface IAuthService
{
    /// <summary>The signed-in user; null before login and after logout.</summary>
    User? CurrentUser { get; }

    /// <summary>Signs in against the Users of the database. False for an unknown, inactive or
    /// deleted user or a wrong password.</summary>
    Task<bool> LoginAsync(string username, string password);

    Task LogoutAsync();
}

public class AuthService : IAuthService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public AuthService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public User? CurrentUser { get; private set; }

    public async Task<bool> LoginAsync(string username, string password)
    {
        var ad = (username ?? string.Empty).Trim();
        if (ad.Length == 0 || string.IsNullOrEmpty(password)) return false;

        await using var context = await _contextFactory.CreateDbContextAsync();
        var user = await context.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Username == ad && u.IsActive && !u.IsDeleted);
        if (user == null || !PasswordHasher.Verify(password, user.PasswordHash)) return false;

        CurrentUser = user;
        return true;
    }

    public Task LogoutAsync()
    {
        CurrentUser = null;
        return Task.CompletedTask;
    }
}
