/*
 * Data shapes for drawing a warehouse map: the warehouse with its list of cells, each cell with
 * its physical coordinates and a stock summary, and the lots sitting in one cell. The geometry
 * fields are nullable, so a cell without rack, level or size data still appears on the map.
 */
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.Interfaces.Warehouse
{
    /// <summary>Depo haritası: deponun aktif hücreleri ve her hücrenin doluluk özeti.</summary>
    public class WarehouseMapInfo
    {
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so callers can iterate a warehouse with no cells without a null
        /// check.
        /// </summary>
        public List<MapCellInfo> Cells { get; set; } = new();
    }

    /// <summary>
    /// Haritadaki bir hücre (raf gözü): konum ve ölçü bilgileri ile içindeki stok özeti.
    /// </summary>
    public class MapCellInfo
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Zone { get; set; }
        public string? LocationType { get; set; }
        public int? Floor { get; set; }
        public string? Aisle { get; set; }
        public int? RackNumber { get; set; }
        public int? Level { get; set; }
        public int? Position { get; set; }
        public int? DepthPosition { get; set; }
        public string? Temperature { get; set; }
        public decimal? MaxWeight { get; set; }
        public decimal? WidthCm { get; set; }
        public decimal? DepthCm { get; set; }
        public decimal? HeightCm { get; set; }

        /// <summary>
        /// The stock summary fields keep their Turkish names as they stand. Miktar is numeric while
        /// MiktarMetni is a string, and EnEskiGirisTarihi is nullable, so a cell with no entry has
        /// no date.
        /// </summary>
        public bool Dolu { get; set; }
        public int DoluGoz { get; set; }
        public decimal Miktar { get; set; }
        public string MiktarMetni { get; set; } = string.Empty;
        public int UrunSayisi { get; set; }
        public decimal RezerveMiktar { get; set; }
        public bool KarantinaVar { get; set; }
        public DateTime? EnEskiGirisTarihi { get; set; }
    }

    /// <summary>Bir hücrede rafta duran lot.</summary>
    public class MapCellLotInfo
    {
        public int LotId { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string? LotNumber { get; set; }
        public decimal Miktar { get; set; }
        public string BirimKodu { get; set; } = string.Empty;
        public string MiktarMetni { get; set; } = string.Empty;
        public DateTime? Skt { get; set; }
        public DateTime? UretimTarihi { get; set; }
        /// <summary>
        /// GirisTarihi is the only non-nullable date in a lot, while Skt and UretimTarihi may be
        /// missing.
        /// </summary>
        public DateTime GirisTarihi { get; set; }
        /// <summary>
        /// KaliteDurumu is the QualityStatus enum itself, with KaliteDurumMetni as its text.
        /// HandoffDto, by contrast, carries quality status only as text.
        /// </summary>
        public QualityStatus KaliteDurumu { get; set; }
        public string KaliteDurumMetni { get; set; } = string.Empty;
        public decimal RezerveMiktar { get; set; }
        public bool KarantinaMi { get; set; }
    }
}
