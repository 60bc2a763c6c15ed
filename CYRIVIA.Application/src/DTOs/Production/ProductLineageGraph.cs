namespace CYRIVIA.Application.DTOs.Production;

/// <summary>
/// Multi-level lineage payload centered on a product.
/// </summary>
public sealed record ProductLineageGraph(
    int RootBomId,
    int CenterProductId,
    string CenterProductName,
    IReadOnlyList<LineageNode> Nodes,
    IReadOnlyDictionary<int, IReadOnlyList<LineageNode>> NodesByLevel,
    int MinLevel,
    int MaxLevel,
    bool WasTruncated,
    string? Warning);
