using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Document;
using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Desktop.ViewModels.HR;

public partial class EmployeeDetailViewModel : PageViewModel
{
  #region Observable Properties — Extended

  /// <summary>
  /// Kept as a string so leading zeros in the tax number are not lost.
  /// </summary>
  [ObservableProperty]
  private string? _vergiNo;

  /// <summary>
  /// Nullable because an employee may not be enrolled in the time clock yet.
  /// </summary>
  [ObservableProperty]
  private int? _pdksEnrollId;

  [ObservableProperty]
  private string? _educationLevel;

  [ObservableProperty]
  private string? _lastSchoolName;

  [ObservableProperty]
  private string? _lastDepartmentNameField;

  [ObservableProperty]
  private int? _graduationYear;

  /// <summary>
  /// Initialised empty rather than null so bindings and loops never see null before the employee is
  /// loaded.
  /// </summary>
  [ObservableProperty]
  private ObservableCollection<EmployeeEducation> _educationHistory = [];

  [ObservableProperty]
  private EmployeeEducation? _selectedEducation;

  [ObservableProperty]
  private string? _militaryStatus;

  [ObservableProperty]
  private DateTime? _militaryStartDate;

  [ObservableProperty]
  private DateTime? _militaryEndDate;

  /// <summary>
  /// Held as free text rather than a date, unlike the start and end dates, so any entered form is
  /// kept as typed.
  /// </summary>
  [ObservableProperty]
  private string? _militaryPostponementDate;

  /// <summary>
  /// Nullable so "not yet recorded" stays distinct from an explicit no; DisabilityDegree and
  /// DisabilityType only carry meaning when this is true.
  /// </summary>
  [ObservableProperty]
  private bool? _isDisabled;

  [ObservableProperty]
  private int? _disabilityDegree;

  [ObservableProperty]
  private string? _disabilityType;

  [ObservableProperty]
  private string? _chronicDiseases;

  [ObservableProperty]
  private DateTime? _lastHealthCheckDate;

  [ObservableProperty]
  private DateTime? _nextHealthCheckDate;

  [ObservableProperty]
  private ObservableCollection<EmployeeFamilyMember> _familyMembers = [];

  [ObservableProperty]
  private EmployeeFamilyMember? _selectedFamilyMember;

  [ObservableProperty]
  private ObservableCollection<EmployeeEmergencyContact> _emergencyContacts = [];

  [ObservableProperty]
  private EmployeeEmergencyContact? _selectedEmergencyContact;

  /// <summary>
  /// Zorunlu belge kontrol listesi.
  /// </summary>
  [ObservableProperty]
  private ObservableCollection<EmployeeDocumentChecklist> _documentChecklist = [];

  /// <summary>
  /// Collected count out of the checklist; with TotalDocumentCount it drives the progress shown, so
  /// both must be refreshed together whenever DocumentChecklist changes.
  /// </summary>
  [ObservableProperty]
  private int _collectedDocumentCount;

  [ObservableProperty]
  private int _totalDocumentCount;

  /// <summary>
  /// Counts only checklist items marked required, a subset of TotalDocumentCount;
  /// CollectedRequiredCount never exceeds this value.
  /// </summary>
  [ObservableProperty]
  private int _requiredDocumentCount;

  [ObservableProperty]
  private int _collectedRequiredCount;

  /// <summary>
  /// Checklist'te veya grid'de seçili belge kaydı.
  /// </summary>
  [ObservableProperty]
  private EmployeeDocumentChecklist? _selectedChecklistItem;

  /// <summary>
  /// Belge Yaşam Döngüsü — Seçili belge tipine ait versiyonlar.
  /// </summary>
  [ObservableProperty]
  private ObservableCollection<DocumentVersion> _selectedDocumentVersions = [];

  /// <summary>
  /// Belge Yaşam Döngüsü — Versiyon grid'inde seçili satır.
  /// </summary>
  [ObservableProperty]
  private DocumentVersion? _selectedVersion;

  /// <summary>
  /// Belge Yaşam Döngüsü — Versiyon yüklerken girilen revizyon notu.
  /// </summary>
  [ObservableProperty]
  private string _uploadChangeNotes = string.Empty;

  /// <summary>
  /// Belge Yaşam Döngüsü — Seçili belgenin dosya adı (detay paneli).
  /// </summary>
  [ObservableProperty]
  private string _selectedDocumentFileName = string.Empty;

  /// <summary>
  /// Belge Yaşam Döngüsü — Seçili belgenin insan okunur boyutu ("1.2 MB").
  /// </summary>
  [ObservableProperty]
  private string _selectedDocumentFileSize = string.Empty;

  /// <summary>
  /// Belge Yaşam Döngüsü — Seçili belgenin yüklenme tarihi ("15.01.2026 09:30").
  /// </summary>
  [ObservableProperty]
  private string _selectedDocumentUploadDate = string.Empty;

  #endregion
}
