using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>Where a partner's code stands against the code format.</summary>
public enum CodeStatus
{
    Conforming,
    NeedsConversion,
    Conflict,
    Error
}

/// <summary>One customer, supplier or branch in the code analysis: its code, the code suggested and the status.</summary>
public partial class CodeAnalysisItem : ObservableObject
{
    public int Id { get; set; }
    public string? CurrentCode { get; set; }
    public string? CompanyName { get; set; }
    public string? PartnerTypeName { get; set; }
    public int? ParentCustomerId { get; set; }
    public string? ParentCode { get; set; }
    public string? CityCode { get; set; }
    public string? CityName { get; set; }

    [ObservableProperty] private CodeStatus _status;
    [ObservableProperty] private string? _suggestedCode;
    [ObservableProperty] private bool _isSelected;

    public string StatusText => Status switch
    {
        CodeStatus.Conforming => "Uygun",
        CodeStatus.NeedsConversion => "Dönüştürülecek",
        CodeStatus.Conflict => "Çakışma",
        _ => "Hata"
    };

    partial void OnStatusChanged(CodeStatus value) => OnPropertyChanged(nameof(StatusText));
}
