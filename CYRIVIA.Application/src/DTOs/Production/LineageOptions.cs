namespace CYRIVIA.Application.DTOs.Production;

/// <summary>
/// Lineage expansion controls.
/// </summary>
public sealed record LineageOptions(
    int MaxBackwardDepth = 5,
    int MaxForwardDepth = 5,
    int MaxNodes = 400,
    DateTime? AsOf = null);
