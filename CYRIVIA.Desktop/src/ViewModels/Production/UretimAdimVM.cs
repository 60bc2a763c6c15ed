/*
 * Wraps a production order step for display, exposing its fields read-only and deriving status and
 * duration texts from StartedAt and CompletedAt. KalanSureText is the only observable state, and
 * it is recomputed only when SureleriTazele is called, first from the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Tezgah ekranındaki üretim adımı satırı için view-model sarıcı.</summary>
public partial class UretimAdimVM : ObservableObject
{
    private readonly ProductionOrderStep _s;

    /// <summary>
    /// Empty for waiting or finished steps. Only SureleriTazele updates it, so it goes stale unless
    /// that method is called again.
    /// </summary>
    [ObservableProperty] private string _kalanSureText = "";

    public UretimAdimVM(ProductionOrderStep s)
    {
        _s = s;
        SureleriTazele();
    }

    public int Id => _s.Id;
    public int Sequence => _s.Sequence;
    public string Name => _s.Name ?? string.Empty;
    public bool IsCCP => _s.IsCCP;
    public string? Instructions => _s.Instructions;
    public int? MinDurationMin => _s.MinDurationMin;
    public int? TargetDurationMin => _s.TargetDurationMin;
    public DateTime? StartedAt => _s.StartedAt;
    public DateTime? CompletedAt => _s.CompletedAt;
    /// <summary>A waiting step (resting, proofing, fermentation) that runs against its target time.</summary>
    public bool DinlenmeTipiMi => (ProductionStepType)_s.StepType is ProductionStepType.Resting or ProductionStepType.IntermediateProofing
        or ProductionStepType.FinalProofing or ProductionStepType.BulkFermentation;

    public bool Bekliyor => _s.StartedAt is null && _s.CompletedAt is null;
    public bool DevamEdiyor => _s.StartedAt is not null && _s.CompletedAt is null;
    public bool Tamamlandi => _s.CompletedAt is not null;

    /// <summary>
    /// Step type codes that are not defined in the enum fall back to their raw numeric text instead
    /// of being cast for the label lookup.
    /// </summary>
    public string TipText => Enum.IsDefined(typeof(ProductionStepType), _s.StepType)
        ? CreateEditBOMViewModel.GetStepTypeText((ProductionStepType)_s.StepType)
        : _s.StepType.ToString();

    public string SureText =>
        TargetDurationMin is > 0 ? $"{TargetDurationMin} dk" : "—";

    public string DurumText =>
        Tamamlandi ? "TAMAMLANDI" :
        DevamEdiyor ? "DEVAM EDİYOR" : "BEKLİYOR";

    public void SureleriTazele()
    {
        if (Tamamlandi) { KalanSureText = ""; return; }
        if (!DevamEdiyor) { KalanSureText = ""; return; }
        // StartedAt is non-null here because the DevamEdiyor check passed; elapsed minutes are
        // measured against local time.
        var gecen = (DateTime.Now - _s.StartedAt!.Value).TotalMinutes;
        // Waiting steps with a positive target count down: with a 30-minute target started 12
        // minutes ago, the text reads "kalan 18 dk". Other steps, or steps without a target, show
        // elapsed time instead.
        if (DinlenmeTipiMi && _s.TargetDurationMin is > 0)
        {
            var kalan = _s.TargetDurationMin.Value - gecen;
            KalanSureText = kalan > 0
                ? $"⏳ kalan {kalan:N0} dk"
                : "✓ süre doldu — bitirilebilir";
        }
        else
        {
            KalanSureText = $"geçen {gecen:N0} dk";
        }
    }
}
