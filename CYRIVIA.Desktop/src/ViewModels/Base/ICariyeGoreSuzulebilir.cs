namespace CYRIVIA.Desktop.ViewModels.Base;

/// <summary>
/// A list screen that can be narrowed to one business partner when it is opened from that
/// partner's shortcuts.
/// </summary>
public interface ICariyeGoreSuzulebilir
{
    Task CariyeGoreSuzAsync(int partnerId, string ad);
}
