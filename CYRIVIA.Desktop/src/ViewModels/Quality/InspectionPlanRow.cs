/*
 * Holds grid rows for inspection plans and their parameters, plus an id/display pair for lookups.
 * PlanParameterRow keeps the edited values: IsEmpty spots blank rows, EffectiveCode derives a
 * code, and ToEntity turns the row into a domain InspectionPlanParameter.
 */
using System;
using CYRIVIA.Domain.Entities.Quality;

namespace CYRIVIA.Desktop.ViewModels.Quality;
public class InspectionPlanRow
{
    public int Id { get; set; }
    public string PlanCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public InspectionOrderType InspectionType { get; set; }
    public int? ProductId { get; set; }
    public int? CategoryId { get; set; }
    public string TargetKind { get; set; } = "—";
    public string TargetName { get; set; } = "—";
    public int ParameterCount { get; set; }
    public int RequiredCount { get; set; }

    /// <summary>
    /// Shows "Aktif" when IsActive is true, otherwise "Pasif".
    /// </summary>
    public string DurumText => IsActive ? "Aktif" : "Pasif";
}

public class PlanParameterRow
{
    public int Id { get; set; }
    public int Sequence { get; set; }
    public string? ParameterCode { get; set; }
    public string? ParameterName { get; set; }
    public bool IsRequired { get; set; } = true;

    public string? TestMethod { get; set; }
    public string? UnitOfMeasure { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public decimal? TargetValue { get; set; }
    public bool IsCritical { get; set; }

    /// <summary>
    /// IsRequired and IsCritical are not checked, so a row with only those flags set still counts
    /// as empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(ParameterCode) &&
        string.IsNullOrWhiteSpace(ParameterName) &&
        string.IsNullOrWhiteSpace(TestMethod) &&
        string.IsNullOrWhiteSpace(UnitOfMeasure) &&
        !MinValue.HasValue && !MaxValue.HasValue && !TargetValue.HasValue;

    /// <summary>
    /// A blank code falls back to the name: " max temp " becomes "MAX_TEMP". A null name gives
    /// "PARAM", but a whitespace-only name gives an empty string.
    /// </summary>
    public string EffectiveCode => string.IsNullOrWhiteSpace(ParameterCode)
        ? (ParameterName ?? "PARAM").Trim().ToUpperInvariant().Replace(' ', '_')
        : ParameterCode.Trim();

    /// <summary>
    /// Writes the sequence argument, not the Sequence property. Blank TestMethod or UnitOfMeasure
    /// becomes null, IsActive is always true, and CreatedDate is UTC.
    /// </summary>
    public InspectionPlanParameter ToEntity(int sequence) => new()
    {
        Sequence = sequence,
        ParameterCode = EffectiveCode,
        ParameterName = (ParameterName ?? string.Empty).Trim(),
        TestMethod = string.IsNullOrWhiteSpace(TestMethod) ? null : TestMethod.Trim(),
        UnitOfMeasure = string.IsNullOrWhiteSpace(UnitOfMeasure) ? null : UnitOfMeasure.Trim(),
        MinValue = MinValue,
        MaxValue = MaxValue,
        TargetValue = TargetValue,
        IsRequired = IsRequired,
        IsCritical = IsCritical,
        IsActive = true,
        CreatedDate = DateTime.UtcNow,
    };
}

public record LookupOption(int Id, string Display);
