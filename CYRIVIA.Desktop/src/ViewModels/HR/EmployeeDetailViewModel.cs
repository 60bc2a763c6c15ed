/*
 * Loads one employee's record, lookup lists, yearly leave and attendance figures and four child
 * collections from the database into bindable properties, and writes edits back. InitializeAsync
 * sets EmployeeId and then runs LoadAsync, which reads everything in one pass with its own
 * short-lived context and marks every tab as loaded. SaveAsync copies the properties onto a
 * tracked entity, reconciles the child lists with SyncChildren, saves once and reloads. Picking a
 * checklist item starts a separate query for that document's versions, and a department change
 * refilters the position list.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Helpers;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Document;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;

namespace CYRIVIA.Desktop.ViewModels.HR;

public partial class EmployeeDetailViewModel : PageViewModel
{
    /// <summary>
    /// The source generator turns each underscore field into a public property named without the
    /// underscore that raises PropertyChanged, so renaming a field also renames the property that
    /// bindings use.
    /// </summary>
    [ObservableProperty]
    private int _employeeId;

    #region Summary Properties (from main query)

    [ObservableProperty]
    private string _employeeCode = string.Empty;

    [ObservableProperty]
    private string _employeeFullName = string.Empty;

    [ObservableProperty]
    private string _departmentName = string.Empty;

    [ObservableProperty]
    private string _positionName = string.Empty;

    [ObservableProperty]
    private string _managerName = string.Empty;

    /// <summary>
    /// Filled by LoadAsync from the termination date and IsActive flag, and paired with StatusColor
    /// below.
    /// </summary>
    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// This color stays in place until code assigns a status, even while StatusText is still empty.
    /// </summary>
    [ObservableProperty]
    private string _statusColor = "#4CAF50";

    [ObservableProperty]
    private string _seniorityText = string.Empty;

    [ObservableProperty]
    private string _hireDateText = string.Empty;

    #endregion

    #region Tab 0: Summary

    // Track which tabs have been loaded (lazy loading)
    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Each flag starts false, so every tab counts as unloaded from construction.
    /// </summary>
    [ObservableProperty]
    private bool _summaryTabLoaded;

    [ObservableProperty]
    private bool _identityTabLoaded;

    [ObservableProperty]
    private bool _contactTabLoaded;
    [ObservableProperty]
    private bool _employmentTabLoaded;

    [ObservableProperty]
    private bool _salaryTabLoaded;

    [ObservableProperty]
    private bool _sgkTabLoaded;

    [ObservableProperty]
    private bool _educationTabLoaded;
    [ObservableProperty]
    private bool _militaryHealthTabLoaded;

    [ObservableProperty]
    private bool _familyEmergencyTabLoaded;

    [ObservableProperty]
    private bool _documentsTabLoaded;

    [ObservableProperty]
    private bool _notesTabLoaded;

    #endregion

    #region Tab 1: Identity

    /// <summary>
    /// SaveAsync stores a blank or whitespace-only value as null and trims any other value.
    /// </summary>
    [ObservableProperty]
    private string _identityNumber = string.Empty;

    [ObservableProperty]
    private string _firstName = string.Empty;

    [ObservableProperty]
    private string _lastName = string.Empty;

    #endregion

    #region Tab 6: Leave (Izin)

    /// <summary>
    /// Derived in LoadAsync from the seniority in whole months, so it only changes when data is
    /// reloaded.
    /// </summary>
    [ObservableProperty]
    private int _totalLeaveDays;

    [ObservableProperty]
    private int _usedLeaveDays;

    /// <summary>
    /// Computed as TotalLeaveDays minus UsedLeaveDays with no floor, so it goes negative when more
    /// days were used than earned.
    /// </summary>
    [ObservableProperty]
    private int _remainingLeaveDays;

    #endregion

    #region Tab 7: Attendance (Devam)

    /// <summary>
    /// Counts this calendar year's attendance rows that have a check-in time, not distinct days.
    /// </summary>
    [ObservableProperty]
    private int _totalWorkDays;

    [ObservableProperty]
    private string _currentShiftName = string.Empty;
    #endregion

    #region Identity & Personal

    /// <summary>
    /// A DateTime field defaults to DateTime.MinValue, 0001-01-01, so that date shows until real
    /// data is assigned.
    /// </summary>
    [ObservableProperty]
    private DateTime _birthDate;

    /// <summary>
    /// LoadAsync writes the character's text here, and SaveAsync stores only the first character,
    /// so any longer text is cut to one letter.
    /// </summary>
    [ObservableProperty]
    private string _gender = string.Empty;

    /// <summary>
    /// These may hold null but start as empty strings, so anything reading them before data arrives
    /// gets text, not null.
    /// </summary>
    [ObservableProperty]
    private string? _fatherName = string.Empty;

    [ObservableProperty]
    private string? _motherName = string.Empty;

    [ObservableProperty]
    private string? _birthPlace = string.Empty;

    [ObservableProperty]
    private string? _nationality = string.Empty;

    [ObservableProperty]
    private string? _bloodType = string.Empty;

    #endregion

    // Yükleme/kaydetme doğrudan DbContext üzerinden.
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Supplies the UserId that SaveAsync and SyncChildren stamp into ModifiedBy and CreatedBy.
    /// </summary>
    private readonly ICurrentUserProvider _currentUser;

    /// <summary>
    /// Only stores the dependencies; nothing is queried until InitializeAsync or the Load command
    /// runs.
    /// </summary>
    public EmployeeDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, ICurrentUserProvider currentUser)
        : base("Personel Detay", "Personel kartı, özlük ve belge bilgileri", "AccountDetails")
    {
        _contextFactory = contextFactory;
        _currentUser = currentUser;
    }

    public async Task InitializeAsync(int employeeId)
    {
        // EmployeeId must be set first because every query in LoadAsync filters on it.
        EmployeeId = employeeId;
        await LoadAsync();
    }

    /// <summary>
    /// Generated hook for a DepartmentId change. For example, DepartmentId 3 keeps positions with
    /// DepartmentId 3 or with no department, while 0 shows every position. LoadAsync fills
    /// Positions before it sets DepartmentId, so the filter runs on the fresh list.
    /// </summary>
    partial void OnDepartmentIdChanged(int value) =>
        FilteredPositions = new ObservableCollection<Position>(value > 0 ? Positions.Where(p => p.DepartmentId == value || p.DepartmentId == null) : Positions);

    /// <summary>
    /// The returned task is discarded, so the selection change finishes at once and the version
    /// list arrives later; a null selection clears the panel.
    /// </summary>
    partial void OnSelectedChecklistItemChanged(EmployeeDocumentChecklist? value) => _ = LoadDocumentVersionsAsync(value?.DocumentId);

    private async Task LoadDocumentVersionsAsync(int? documentId)
    {
        // Cleared first so the previous document's details are not shown while the query runs.
        SelectedDocumentFileName = SelectedDocumentFileSize = SelectedDocumentUploadDate = string.Empty;
        // A null id gives an empty version list and skips the database.
        if (documentId is not int id) { SelectedDocumentVersions = []; return; }
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // Newest version first, by VersionNumber.
        SelectedDocumentVersions = new(await ctx.DocumentVersions.AsNoTracking().Where(v => v.DocumentId == id).OrderByDescending(v => v.VersionNumber).ToListAsync());
        var doc = await ctx.Documents.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id);
        SelectedDocumentFileName = doc?.Title ?? string.Empty;
        // ToLocalTime treats a Kind of Utc or Unspecified as UTC before converting, and a missing
        // document leaves the text empty.
        SelectedDocumentUploadDate = doc?.CreatedDate.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? string.Empty;
    }

    /// <summary>
    /// Order matters: lookup lists, then the employee, then aggregates and child lists, then the
    /// counts and flags. An early return or exception skips the flags and IsDataInitialized, while
    /// the finally block still clears IsLoading.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Soft-deleted departments and positions are left out of the pick lists.
            Departments = new(await ctx.Departments.AsNoTracking().Where(d => !d.IsDeleted).OrderBy(d => d.DepartmentName).ToListAsync());
            Positions = new(await ctx.Positions.AsNoTracking().Where(p => !p.IsDeleted).OrderBy(p => p.PositionName).ToListAsync());
            // Excludes the employee being viewed, so it cannot be picked as its own manager, and
            // leaves out inactive or deleted staff.
            Managers = new(await ctx.Employees.AsNoTracking().Where(e => !e.IsDeleted && e.IsActive && e.Id != EmployeeId)
                .OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToListAsync());
            // Includes the department, position and manager so their names can be read without
            // more queries.
            var e = await ctx.Employees.AsNoTracking().Include(x => x.Department).Include(x => x.Position).Include(x => x.Manager)
                .FirstOrDefaultAsync(x => x.Id == EmployeeId);
            if (e == null) { SetError($"Personel bulunamadı (#{EmployeeId})."); return; }

            EmployeeCode = e.EmployeeCode; EmployeeFullName = e.FullName; FirstName = e.FirstName; LastName = e.LastName;
            // A null birth date becomes default(DateTime), which SaveAsync turns back into null.
            IdentityNumber = e.IdentityNumber ?? string.Empty; BirthDate = e.BirthDate ?? default; Gender = e.Gender?.ToString() ?? string.Empty;
            DepartmentName = e.Department?.DepartmentName ?? string.Empty; PositionName = e.Position?.PositionName ?? string.Empty;
            ManagerName = e.Manager?.FullName ?? string.Empty;
            // A termination date wins over IsActive, so a terminated employee shows as left even
            // if still flagged active.
            StatusText = e.TerminationDate.HasValue ? "Ayrıldı" : e.IsActive ? "Aktif" : "Pasif";
            StatusColor = e.TerminationDate.HasValue ? "#F44336" : e.IsActive ? "#4CAF50" : "#9E9E9E";
            HireDate = e.HireDate; HireDateText = e.HireDate.ToString("dd.MM.yyyy");
            // Seniority runs to the termination date, or to today for someone still employed.
            var bitis = e.TerminationDate ?? DateTime.Today;
            // Whole months, less one if the end day is before the hire day. For example, hire
            // 2015-03-20 and end 2024-03-10 gives 9*12 + 3 - 3 - 1 = 107 months.
            var ay = (bitis.Year - e.HireDate.Year) * 12 + bitis.Month - e.HireDate.Month - (bitis.Day < e.HireDate.Day ? 1 : 0);
            // With 107 months this gives 8 years 11 months. A hire date in the future gives
            // negative months and an empty text.
            SeniorityText = ay < 0 ? string.Empty : $"{ay / 12} yıl {ay % 12} ay";

            FatherName = e.FatherName; MotherName = e.MotherName; BirthPlace = e.BirthPlace; Nationality = e.Nationality; BloodType = e.BloodType;
            MaritalStatus = e.MaritalStatus; NumberOfChildren = e.NumberOfChildren; DriverLicenseClass = e.DriverLicenseClass; DriverLicenseDate = e.DriverLicenseDate;
            PersonalEmail = e.PersonalEmail; WorkEmail = e.WorkEmail; MobilePhone = e.MobilePhone; HomePhone = e.HomePhone;
            Address = e.Address; City = e.City; District = e.District; PostalCode = e.PostalCode;
            // A missing department or position becomes 0, and SaveAsync maps 0 back to null.
            TerminationDate = e.TerminationDate; DepartmentId = e.DepartmentId ?? 0; PositionId = e.PositionId ?? 0; ManagerId = e.ManagerId;
            EmploymentType = e.EmploymentType; ContractType = e.ContractType; TerminationReason = e.TerminationReason; TerminationCodeSGK = e.TerminationCodeSGK;
            SalaryCurrency = e.SalaryCurrency; PaymentMethod = e.PaymentMethod; BankName = e.BankName; BankBranch = e.BankBranch; Iban = e.Iban;
            SgkSicilNo = e.SgkSicilNo; SgkIsyeriNo = e.SgkIsyeriNo; SgkSigortaKolu = e.SgkSigortaKolu; SgkMeslekKodu = e.SgkMeslekKodu;
            VergiDairesi = e.VergiDairesi; VergiNo = e.VergiNo; PdksEnrollId = e.PdksEnrollId;
            EducationLevel = e.EducationLevel; LastSchoolName = e.LastSchoolName; LastDepartmentNameField = e.LastDepartmentName; GraduationYear = e.GraduationYear;
            MilitaryStatus = e.MilitaryStatus; MilitaryStartDate = e.MilitaryStartDate; MilitaryEndDate = e.MilitaryEndDate;
            MilitaryPostponementDate = e.MilitaryPostponementDate; IsDisabled = e.IsDisabled; DisabilityDegree = e.DisabilityDegree;
            DisabilityType = e.DisabilityType; ChronicDiseases = e.ChronicDiseases; LastHealthCheckDate = e.LastHealthCheckDate; NextHealthCheckDate = e.NextHealthCheckDate;

            // Takes the latest salary already in effect today. The cast to decimal? makes "no
            // salary row" come back as null rather than 0.
            GrossSalary = await ctx.Salaries.AsNoTracking().Where(s => s.EmployeeId == EmployeeId && !s.IsDeleted && s.EffectiveDate <= DateTime.Today)
                .OrderByDescending(s => s.EffectiveDate).Select(s => (decimal?)s.BaseSalary).FirstOrDefaultAsync();
            // Start of the current year, used as the lower bound for leave and attendance.
            var yilBasi = new DateTime(DateTime.Today.Year, 1, 1);
            // Only leaves starting this year with Approved or InProgress status count, so a leave
            // that began last December is not included.
            UsedLeaveDays = (int)await ctx.LeaveRequests.AsNoTracking()
                .Where(l => l.EmployeeId == EmployeeId && l.StartDate >= yilBasi && (l.Status == LeaveStatus.Approved || l.Status == LeaveStatus.InProgress))
                .SumAsync(l => l.Days);
            // 4857 s. İş Kanunu md. 53: 1-5 yıl 14, 5-15 yıl 20, 15 yıl ve üzeri 26 gün.
            TotalLeaveDays = ay < 12 ? 0 : ay < 60 ? 14 : ay < 180 ? 20 : 26;
            // With the 107 months above, TotalLeaveDays is 20, and 23 used days would leave -3.
            // Under 12 months the entitlement is 0.
            RemainingLeaveDays = TotalLeaveDays - UsedLeaveDays;
            TotalWorkDays = await ctx.AttendanceRecords.AsNoTracking().CountAsync(a => a.EmployeeId == EmployeeId && a.Date >= yilBasi && a.CheckInDateTime != null);
            // Picks the assignment that has started and not ended by today, and the latest
            // EffectiveDate wins. No match gives an empty name.
            CurrentShiftName = await ctx.ShiftAssignments.AsNoTracking()
                .Where(a => a.EmployeeId == EmployeeId && a.EffectiveDate <= DateTime.Today && (a.EndDate == null || a.EndDate >= DateTime.Today))
                .OrderByDescending(a => a.EffectiveDate).Select(a => a.ShiftDefinition!.ShiftName).FirstOrDefaultAsync() ?? string.Empty;

            // Newest graduation year first.
            EducationHistory = new(await ctx.EmployeeEducations.AsNoTracking().Where(x => x.EmployeeId == EmployeeId && !x.IsDeleted).OrderByDescending(x => x.GraduationYear).ToListAsync());
            FamilyMembers = new(await ctx.EmployeeFamilyMembers.AsNoTracking().Where(x => x.EmployeeId == EmployeeId && !x.IsDeleted).ToListAsync());
            EmergencyContacts = new(await ctx.EmployeeEmergencyContacts.AsNoTracking().Where(x => x.EmployeeId == EmployeeId && !x.IsDeleted).ToListAsync());
            // DocumentChecklist is replaced here, so the counts must be recomputed right after.
            DocumentChecklist = new(await ctx.EmployeeDocumentChecklists.AsNoTracking().Where(x => x.EmployeeId == EmployeeId && !x.IsDeleted).OrderBy(x => x.DocumentType).ToListAsync());
            UpdateChecklistCounts();
            // Every flag is set together because this method loads all tabs at once rather than
            // one by one.
            SummaryTabLoaded = IdentityTabLoaded = ContactTabLoaded = EmploymentTabLoaded = SalaryTabLoaded = SgkTabLoaded = EducationTabLoaded =
                MilitaryHealthTabLoaded = FamilyEmergencyTabLoaded = DocumentsTabLoaded = NotesTabLoaded = true;
            IsDataInitialized = true;
        }
        catch (Exception ex) { SetError($"Personel yüklenemedi: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Recounts from the current list. For example, 5 items with 3 collected and 4 required, 2 of
    /// them collected, gives 5, 3, 4 and 2.
    /// </summary>
    private void UpdateChecklistCounts()
    {
        TotalDocumentCount = DocumentChecklist.Count;
        CollectedDocumentCount = DocumentChecklist.Count(d => d.IsCollected);
        RequiredDocumentCount = DocumentChecklist.Count(d => d.IsRequired);
        CollectedRequiredCount = DocumentChecklist.Count(d => d.IsRequired && d.IsCollected);
    }

    /// <summary>
    /// Adds in memory only, with Id left at 0 and the current EmployeeId, and selects the new row.
    /// It reaches the database when SaveAsync runs.
    /// </summary>
    [RelayCommand] private void AddEducation() => EducationHistory.Add(SelectedEducation = new EmployeeEducation { EmployeeId = EmployeeId });
    /// <summary>
    /// Removes only from the screen list. The row is removed in the database when SyncChildren no
    /// longer finds its Id.
    /// </summary>
    [RelayCommand] private void RemoveEducation() { if (SelectedEducation != null) EducationHistory.Remove(SelectedEducation); }
    [RelayCommand] private void AddFamilyMember() => FamilyMembers.Add(SelectedFamilyMember = new EmployeeFamilyMember { EmployeeId = EmployeeId });
    [RelayCommand] private void RemoveFamilyMember() { if (SelectedFamilyMember != null) FamilyMembers.Remove(SelectedFamilyMember); }
    [RelayCommand] private void AddEmergencyContact() => EmergencyContacts.Add(SelectedEmergencyContact = new EmployeeEmergencyContact { EmployeeId = EmployeeId });
    [RelayCommand] private void RemoveEmergencyContact() { if (SelectedEmergencyContact != null) EmergencyContacts.Remove(SelectedEmergencyContact); }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checked before IsLoading is set, so a failed check shows an error without the busy
        // state.
        if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName)) { SetError("Ad ve soyad zorunludur."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Tracked here, unlike in LoadAsync, so the property assignments below are picked up
            // by SaveChangesAsync.
            var e = await ctx.Employees.FirstOrDefaultAsync(x => x.Id == EmployeeId);
            if (e == null) { SetError($"Personel bulunamadı (#{EmployeeId})."); return; }
            e.FirstName = FirstName.Trim(); e.LastName = LastName.Trim(); e.IdentityNumber = string.IsNullOrWhiteSpace(IdentityNumber) ? null : IdentityNumber.Trim();
            // A default date means no birth date, and an empty Gender stores null.
            e.BirthDate = BirthDate == default ? null : BirthDate; e.Gender = string.IsNullOrEmpty(Gender) ? null : Gender[0];
            e.FatherName = FatherName; e.MotherName = MotherName; e.BirthPlace = BirthPlace; e.Nationality = Nationality; e.BloodType = BloodType;
            e.MaritalStatus = MaritalStatus; e.NumberOfChildren = NumberOfChildren; e.DriverLicenseClass = DriverLicenseClass; e.DriverLicenseDate = DriverLicenseDate;
            e.PersonalEmail = PersonalEmail; e.WorkEmail = WorkEmail; e.MobilePhone = MobilePhone; e.HomePhone = HomePhone;
            e.Address = Address; e.City = City; e.District = District; e.PostalCode = PostalCode;
            // A DepartmentId or PositionId of 0 or less is stored as null.
            e.HireDate = HireDate; e.TerminationDate = TerminationDate; e.DepartmentId = DepartmentId > 0 ? DepartmentId : null;
            e.PositionId = PositionId > 0 ? PositionId : null; e.ManagerId = ManagerId;
            e.EmploymentType = EmploymentType; e.ContractType = ContractType; e.TerminationReason = TerminationReason; e.TerminationCodeSGK = TerminationCodeSGK;
            e.SalaryCurrency = SalaryCurrency; e.PaymentMethod = PaymentMethod; e.BankName = BankName; e.BankBranch = BankBranch; e.Iban = Iban;
            e.SgkSicilNo = SgkSicilNo; e.SgkIsyeriNo = SgkIsyeriNo; e.SgkSigortaKolu = SgkSigortaKolu; e.SgkMeslekKodu = SgkMeslekKodu;
            e.VergiDairesi = VergiDairesi; e.VergiNo = VergiNo; e.PdksEnrollId = PdksEnrollId;
            e.EducationLevel = EducationLevel; e.LastSchoolName = LastSchoolName; e.LastDepartmentName = LastDepartmentNameField; e.GraduationYear = GraduationYear;
            e.MilitaryStatus = MilitaryStatus; e.MilitaryStartDate = MilitaryStartDate; e.MilitaryEndDate = MilitaryEndDate;
            e.MilitaryPostponementDate = MilitaryPostponementDate; e.IsDisabled = IsDisabled; e.DisabilityDegree = DisabilityDegree;
            e.DisabilityType = DisabilityType; e.ChronicDiseases = ChronicDiseases; e.LastHealthCheckDate = LastHealthCheckDate; e.NextHealthCheckDate = NextHealthCheckDate;
            // The audit time is recorded in UTC.
            e.ModifiedBy = _currentUser.UserId; e.ModifiedDate = DateTime.UtcNow;

            // These stored lists have no IsDeleted filter, while LoadAsync's screen lists do.
            // Soft-deleted rows are therefore missing from the screen list and get passed to
            // Remove here.
            SyncChildren(ctx, ctx.EmployeeEducations, await ctx.EmployeeEducations.Where(x => x.EmployeeId == EmployeeId).ToListAsync(), EducationHistory);
            SyncChildren(ctx, ctx.EmployeeFamilyMembers, await ctx.EmployeeFamilyMembers.Where(x => x.EmployeeId == EmployeeId).ToListAsync(), FamilyMembers);
            SyncChildren(ctx, ctx.EmployeeEmergencyContacts, await ctx.EmployeeEmergencyContacts.Where(x => x.EmployeeId == EmployeeId).ToListAsync(), EmergencyContacts);
            SyncChildren(ctx, ctx.EmployeeDocumentChecklists, await ctx.EmployeeDocumentChecklists.Where(x => x.EmployeeId == EmployeeId).ToListAsync(), DocumentChecklist);
            // One SaveChangesAsync call writes the employee and all four child sets together.
            await ctx.SaveChangesAsync();
            SetSuccess("Personel bilgileri kaydedildi.");
            // Reloading brings in the database-assigned Ids of new child rows, so a second save
            // updates them instead of adding them again.
            await LoadAsync();
        }
        catch (Exception ex) { SetError($"Kaydetme hatası: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>Ekrandaki satırlar kaydedilir: yeniler eklenir, değişenler güncellenir, listeden çıkarılanlar silinir.</summary>
    private void SyncChildren<T>(CyriviaDbContext ctx, DbSet<T> set, List<T> stored, IEnumerable<T> current) where T : Domain.Entities.BaseEntity
    {
        // The input is turned into a list once, because it is scanned again for each stored row.
        var list = current.ToList();
        // Any stored row whose Id is no longer in the screen list is removed. For example, stored
        // Ids 4 and 7 with screen rows 7 and a new 0 remove 4, update 7 and add the new row.
        foreach (var old in stored.Where(o => list.All(c => c.Id != o.Id))) set.Remove(old);
        foreach (var item in list)
        {
            // The Id > 0 check keeps new rows with Id 0 from matching anything.
            var match = stored.FirstOrDefault(o => o.Id == item.Id && item.Id > 0);
            // A row with no stored match is added with Id reset to 0, so the database assigns one.
            // For a match, SetValues copies the screen values first and the ModifiedBy and
            // ModifiedDate stamps come after, so the copy does not overwrite them.
            if (match == null) { item.Id = 0; item.CreatedBy = _currentUser.UserId; set.Add(item); }
            else { ctx.Entry(match).CurrentValues.SetValues(item); match.ModifiedBy = _currentUser.UserId; match.ModifiedDate = DateTime.UtcNow; }
        }
    }
}
