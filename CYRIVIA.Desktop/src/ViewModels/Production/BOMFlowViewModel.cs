/*
 * Shows a recipe as a tree of levels. It asks the lineage service for the graph around the recipe
 * and turns the graph's level-keyed node groups into titled rows for the view. Any failure,
 * whether from the service result or an exception, is shown as an error and leaves the earlier
 * graph in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>A level of the recipe tree: its number and its products.</summary>
public record BomFlowLevel(int Level, string Title, IReadOnlyList<LineageNode> Nodes);

/// <summary>Reçete ağacı (flow): reçetenin girdileri ve çıktıları seviye seviye (soy ağacı servisi).</summary>
public partial class BOMFlowViewModel : PageViewModel
{
    private readonly IProductLineageService _lineageService;

    public override string RequiredPermissionCode => "PROD.BOM.VIEW";

    [ObservableProperty] private ProductLineageGraph? _graph;
    [ObservableProperty] private ObservableCollection<BomFlowLevel> _levels = new();
    [ObservableProperty] private string? _warning;

    public BOMFlowViewModel(IProductLineageService lineageService)
        : base("Reçete Ağacı", "Reçetenin hiyerarşik görsel yapısı", "Sitemap")
    {
        _lineageService = lineageService;
    }

    public async Task InitializeAsync(int bomId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            var result = await _lineageService.GetLineageAsync(bomId);
            // A failed result, or one without data, shows the service's message, or a fixed text
            // when the service gives none.
            if (!result.IsSuccess || result.Data == null) { SetError(result.ErrorMessage ?? "Reçete ağacı oluşturulamadı."); return; }
            Graph = result.Data;
            PageTitle = $"Reçete Ağacı — {Graph.CenterProductName}";
            Warning = Graph.Warning;
            // Sorting by key puts inputs first, the product at 0 and outputs after it. Keys -2,
            // -1, 0, 1 give "Girdi 2. seviye", "Girdi 1. seviye", "Ürün" and "Çıktı 1. seviye".
            Levels = new ObservableCollection<BomFlowLevel>(Graph.NodesByLevel.OrderBy(k => k.Key)
                .Select(k => new BomFlowLevel(k.Key, k.Key == 0 ? "Ürün" : k.Key < 0 ? $"Girdi {-k.Key}. seviye" : $"Çıktı {k.Key}. seviye", k.Value)));
        }
        catch (Exception ex)
        {
            SetError($"Reçete ağacı yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
