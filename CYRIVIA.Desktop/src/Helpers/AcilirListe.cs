using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>Drop-down lists refreshed from the database.</summary>
public static class AcilirListe
{
    /// <summary>
    /// Gives the list the fresh items, through <paramref name="ata"/>, only when their keys differ
    /// from the current ones; an unchanged list stays the same instance, so a combo box keeps its
    /// selection.
    /// </summary>
    public static void Tazele<T, TKey>(ObservableCollection<T>? mevcut, IEnumerable<T> yeni,
        Func<T, TKey> anahtar, Action<ObservableCollection<T>> ata)
    {
        var liste = yeni.ToList();
        if (mevcut != null && mevcut.Select(anahtar).SequenceEqual(liste.Select(anahtar))) return;
        ata(new ObservableCollection<T>(liste));
    }
}
