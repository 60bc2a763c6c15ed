/*
 * Manages user accounts, their linked employee, password and role assignments on top of the
 * generic list page. The lookups fill the employee choices and an id-to-name map. The statistics
 * count active and inactive users. NewRecord and Edit clear the password box and load role
 * checkboxes for the chosen user. SaveAsync first lets the base class save the user row, then in a
 * second context writes an existing user's new hash and brings UserRoles in line with the ticked
 * boxes.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Security;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>Kullanıcı yönetimi: kullanıcılar, parola, bağlı personel ve roller.</summary>
public partial class UsersViewModel : ModernListPageViewModel<User>
{
    /// <summary>
    /// Plain text typed by the operator. It is hashed in SaveAsync and cleared after a successful
    /// save or when a new edit starts.
    /// </summary>
    [ObservableProperty] private string _newPassword = string.Empty;
    /// <summary>
    /// One checkbox entry per active role. It is rebuilt by LoadRoleSelectionsAsync and read back
    /// in SaveAsync.
    /// </summary>
    [ObservableProperty] private ObservableCollection<RoleSelection> _roleSelections = new();
    [ObservableProperty] private ObservableCollection<PersonelSecenek> _personelSecenekleri = new();
    /// <summary>PersonelLookupConverter için Id → ad soyad sözlüğü.</summary>
    [ObservableProperty] private Dictionary<int, string> _personelMap = new();
    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private int _inactiveCount;

    public override string RequiredPermissionCode => "SYS.USERS.VIEW";

    public UsersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Kullanıcılar", "Kullanıcı hesapları ve rolleri", "AccountMultiple")
    {
        _ = InitializeAsync();
    }

    protected override async Task LoadLookupsAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Only non-deleted employees, ordered by first then last name. Display names are "First
        // Last", and an employee without a department gets an empty department text.
        var personel = await db.Employees.AsNoTracking().Where(e => !e.IsDeleted)
            .OrderBy(e => e.FirstName).ThenBy(e => e.LastName)
            .Select(e => new PersonelSecenek { Id = e.Id, Kod = e.EmployeeCode, AdSoyad = e.FirstName + " " + e.LastName, Departman = e.Department != null ? e.Department.DepartmentName : "" })
            .ToListAsync();
        PersonelSecenekleri = new(personel);
        // Keys are employee ids taken straight from the table, so they do not repeat.
        PersonelMap = personel.ToDictionary(p => p.Id, p => p.AdSoyad);
    }

    protected override async Task LoadStatisticsAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Both counts leave out soft-deleted users, so ActiveCount plus InactiveCount equals the
        // visible user total.
        ActiveCount = await db.Users.CountAsync(u => !u.IsDeleted && u.IsActive);
        InactiveCount = await db.Users.CountAsync(u => !u.IsDeleted && !u.IsActive);
    }

    protected override IQueryable<User> GetBaseQuery(CyriviaDbContext context) => context.Users.AsNoTracking().Where(u => !u.IsDeleted);

    protected override IQueryable<User> ApplySearchFilter(IQueryable<User> query, string searchText)
        => query.Where(u => u.Username.Contains(searchText) || u.FirstName.Contains(searchText)
            || u.LastName.Contains(searchText) || (u.Email != null && u.Email.Contains(searchText)));

    protected override Expression<Func<User, object>> GetDefaultOrderExpression() => u => u.Username;

    /// <summary>
    /// New accounts start active and must change their password at first login.
    /// </summary>
    protected override User CreateNewEntity() => new() { IsActive = true, MustChangePassword = true };

    protected override User CloneEntity(User s) => new()
    {
        Id = s.Id, Username = s.Username, PasswordHash = s.PasswordHash, FirstName = s.FirstName, LastName = s.LastName,
        Email = s.Email, EmployeeId = s.EmployeeId, MustChangePassword = s.MustChangePassword,
        IsTwoFactorEnabled = s.IsTwoFactorEnabled, FailedLoginAttempts = s.FailedLoginAttempts,
        PreferredLanguage = s.PreferredLanguage, TimeZone = s.TimeZone, IsActive = s.IsActive,
        CreatedDate = s.CreatedDate, CreatedBy = s.CreatedBy
    };

    protected override bool ValidateEntity(User u)
    {
        if (string.IsNullOrWhiteSpace(u.Username)) { SetError("Kullanıcı adı zorunludur."); return false; }
        // A password is required only when creating. For an existing user an empty box keeps the
        // stored hash.
        if (IsNewRecord && string.IsNullOrWhiteSpace(NewPassword)) { SetError("Yeni kullanıcı için parola zorunludur."); return false; }
        return true;
    }

    protected override void NewRecord()
    {
        base.NewRecord();
        NewPassword = string.Empty;
        // Started without waiting, so the role list fills in shortly after the form opens. A null
        // id leaves every box unticked.
        _ = LoadRoleSelectionsAsync(null);
    }

    protected override void Edit(User item)
    {
        base.Edit(item);
        NewPassword = string.Empty;
        // Loads the user's assigned roles so the checkboxes show the current state.
        _ = LoadRoleSelectionsAsync(item?.Id);
    }

    private async Task LoadRoleSelectionsAsync(int? userId)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var roles = await db.Roles.AsNoTracking().Where(r => !r.IsDeleted && r.IsActive).OrderBy(r => r.RoleName).ToListAsync();
        // Only non-deleted assignments count as ticked.
        var assigned = userId == null ? new List<int>()
            : await db.UserRoles.Where(ur => ur.UserId == userId && !ur.IsDeleted).Select(ur => ur.RoleId).ToListAsync();
        RoleSelections = new(roles.Select(r => new RoleSelection { Role = r, IsSelected = assigned.Contains(r.Id) }));
    }

    protected override async Task SaveAsync()
    {
        // A new user's hash goes in with the insert; an existing user's is written after the save,
        // so the audit entry's old and new values never carry password hashes.
        var yeniHash = string.IsNullOrWhiteSpace(NewPassword) ? null : PasswordHasher.Hash(NewPassword);
        // Read before the base save, so the branches below follow the record's state at the moment
        // of saving.
        var yeniKayit = IsNewRecord;
        if (yeniKayit && yeniHash != null) EditingItem.PasswordHash = yeniHash;
        await base.SaveAsync();
        // Başarılı kayıttan sonra (IsEditing kapanır) parola ve rol atamaları eşitlenir.
        if (IsEditing || EditingItem.Id == 0) return;
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            if (!yeniKayit && yeniHash != null)
                await db.Users.Where(u => u.Id == EditingItem.Id).ExecuteUpdateAsync(u => u.SetProperty(x => x.PasswordHash, yeniHash));
            // The sync is a set difference. With existing roles {1,2} and ticked roles {2,3}, role
            // 1 is removed and role 3 is added, while role 2 stays as it is.
            var secili = RoleSelections.Where(r => r.IsSelected).Select(r => r.Role.Id).ToHashSet();
            var mevcut = await db.UserRoles.Where(ur => ur.UserId == EditingItem.Id).ToListAsync();
            db.UserRoles.RemoveRange(mevcut.Where(ur => !secili.Contains(ur.RoleId)));
            foreach (var roleId in secili.Where(id => mevcut.All(ur => ur.RoleId != id)))
                db.UserRoles.Add(new UserRole { UserId = EditingItem.Id, RoleId = roleId, ValidFrom = DateTime.Now, IsActive = true });
            // Hash update and role changes share this context. The hash goes out at once through
            // ExecuteUpdateAsync, and the role rows go out in one SaveChangesAsync.
            await db.SaveChangesAsync();
            // Cleared only here, so after a failure the typed password stays in place for another
            // try.
            NewPassword = string.Empty;
        }
        catch (Exception ex)
        {
            // The user row is already saved at this point, so this error concerns only the
            // follow-up hash and role step.
            SetError($"Rol atamaları kaydedilemedi: {ex.Message}");
        }
    }
}
