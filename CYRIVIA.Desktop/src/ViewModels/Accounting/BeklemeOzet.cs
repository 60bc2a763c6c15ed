/*
 * Immutable positional record holding two text fields, an integer count, a decimal amount and a
 * note.
 */
namespace CYRIVIA.Desktop.ViewModels.Accounting;

public sealed record BeklemeOzet(string Kod, string Ad, int Adet, decimal Tutar, string Aciklama);
