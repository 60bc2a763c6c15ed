/*
 * Defines a cleanup preview whose total row count is summed from its per-table entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYRIVIA.Infrastructure.Services.Admin;

public partial class DemoUretimSeeder
{
}

public class DemoTemizlikOnizleme
{
    public bool ManifestVar { get; set; }
    public string? UretimZamani { get; set; }
    /// <summary>
    /// Recomputed on every read from Tablolar, and an empty list gives zero.
    /// </summary>
    public long ToplamSatir => Tablolar.Sum(t => t.Satir);
    public List<DemoTemizlikSatir> Tablolar { get; set; } = new();
}
