/*
 * Models one planned vehicle that collects pool lines and exposes load totals (cases, kg, m³,
 * pallets) plus a fill view measured against its optional capacities. Ekle and Cikar change Lines
 * and, by default, call Recalculate. Recalculate scales each line's source figures by its assigned
 * share, aggregates them through DispatchCapacityCalculator, sets the observable totals and raises
 * change notifications for LineCount and OrderCount. Bulk callers pass hesapla=false and must call
 * Recalculate once at the end, or the totals stay stale.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    /// <summary>
    /// Plana çıkarılan tek bir araç — planlayıcının sepetteki satırları üzerine bıraktığı yer.
    /// Dolum (m³ / palet / kg) satırlardan türetilir; kapasite yalnızca ölçüdür.
    /// </summary>
    public partial class VehicleLoadItem : ObservableObject
    {
        // Plaka düzenlenebilir (plakası boş kayıt gelir) — Baslik yeniden hesaplanır.
        private string _plate = "";

        public VehicleLoadItem(int? vehicleId, string plate, string vehicleType,
            decimal? capacityM3, int? capacityPallets, decimal? capacityKg, bool isRefrigerated)
        {
            VehicleId = vehicleId;
            Plate = plate;
            VehicleType = vehicleType;
            CapacityM3 = capacityM3;
            CapacityPallets = capacityPallets;
            CapacityKg = capacityKg;
            IsRefrigerated = isRefrigerated;
            Lines = new ObservableCollection<PoolLineItem>();
            // Lines is still empty here, so the totals and Fill are set from an empty line list
            // before any line is added.
            Recalculate();
        }

        public int? VehicleId { get; }
        public string Plate
        {
            get => _plate;
            // SetProperty returns false when the value is unchanged, so Baslik is notified only on
            // a real change.
            set { if (SetProperty(ref _plate, value)) OnPropertyChanged(nameof(Baslik)); }
        }
        public string VehicleType { get; }
        public decimal? CapacityM3 { get; }
        public int? CapacityPallets { get; }
        public decimal? CapacityKg { get; }
        public bool IsRefrigerated { get; }

        /// <summary>Çizim anahtarı: TIR / KAMYON / KAMYONET / PANELVAN.</summary>
        public string ShapeKey
        {
            get
            {
                // A null type becomes empty and falls through to the default "Kamyon". Check order
                // matters: KAMYONET must be tested before KAMYON because "KAMYONET" contains
                // "KAMYON". For example, "Kamyonet 3.5" would otherwise map to Kamyon.
                string t = (VehicleType ?? "").ToUpperInvariant();
                if (t.Contains("TIR"))
                    return "Tir";
                if (t.Contains("KAMYONET") || t.Contains("COURIER") || t.Contains("CUSTOM"))
                    return "Kamyonet";
                if (t.Contains("KAMYON"))
                    return "Kamyon";
                // Both dotted and dotless spellings are checked because ToUpperInvariant keeps an
                // already-typed "İ" as is.
                if (t.Contains("TRANSIT") || t.Contains("TRANSİT") || t.Contains("DAILY") || t.Contains("DAİLY"))
                    return "Panelvan";
                return "Kamyon";
            }
        }

        /// <summary>Bu araca bırakılmış satırlar.</summary>
        public ObservableCollection<PoolLineItem> Lines { get; }

        public string Baslik => string.IsNullOrWhiteSpace(Plate) ? "— plaka yok" : Plate;

        /// <summary>
        /// Dolum, her satırın yalnız araca atanan kısmı üzerinden hesaplanır: satırın tam ağırlık,
        /// hacim ve palet değerleri AssignedCases / PlannableCases oranıyla ölçeklenir.
        /// </summary>
        public void Recalculate()
        {
            // Each line contributes AssignedCases as its case count, with kg, m³ and pallets
            // scaled by Oranla. The unknown flags pass through unscaled.
            var toplam = DispatchCapacityCalculator.Aggregate(Lines.Select(l =>
            {
                var res = l.Kaynak;
                return new DispatchCapacityCalculator.LineResult
                {
                    Cases = l.AssignedCases,
                    WeightKg = Oranla(res.WeightKg, l),
                    VolumeM3 = Oranla(res.VolumeM3, l),
                    Pallets = Oranla(res.Pallets, l),
                    WeightUnknown = res.WeightUnknown,
                    VolumeUnknown = res.VolumeUnknown,
                    PalletUnknown = res.PalletUnknown,
                };
            }).ToList());
            Cases = toplam.Cases;
            WeightKg = toplam.WeightKg;
            VolumeM3 = toplam.VolumeM3;
            Pallets = toplam.Pallets;
            Fill = DispatchCapacityCalculator.BuildFill(toplam,
                new DispatchCapacityCalculator.VehicleCapacity { M3 = CapacityM3, Pallets = CapacityPallets, Kg = CapacityKg });
            // LineCount and OrderCount are computed properties, so they get no automatic
            // notification and are raised here.
            OnPropertyChanged(nameof(LineCount));
            OnPropertyChanged(nameof(OrderCount));
        }

        private static decimal Oranla(decimal tamDeger, PoolLineItem l)
        {
            // Guards against a zero or negative divisor. Such a line adds no kg, m³ or pallets,
            // but its AssignedCases still count.
            if (l.PlannableCases <= 0)
                return 0m;
            // Multiplying before dividing keeps decimal precision. For example, 120 kg with 4 of
            // 10 cases assigned gives 120 * 4 / 10 = 48 kg.
            return tamDeger * l.AssignedCases / l.PlannableCases;
        }

        public int LineCount => Lines.Count;
        /// <summary>
        /// Two lines from the same order count once.
        /// </summary>
        public int OrderCount => Lines.Select(l => l.SalesOrderId).Distinct().Count();

        /// <summary>Araca satır bırakır; hesapla=false ile toplu işlemde tek Recalculate'e bırakılabilir — çağıran sonunda çağırır.</summary>
        public void Ekle(PoolLineItem satir, bool hesapla = true)
        {
            // Re-adding a line already present does not duplicate it, but Recalculate still runs.
            if (!Lines.Contains(satir))
                Lines.Add(satir);
            if (hesapla)
                Recalculate();
        }

        /// <summary>Satırı araçtan çıkarır ve serbest bırakır.</summary>
        public void Cikar(PoolLineItem satir, bool hesapla = true)
        {
            Lines.Remove(satir);
            // Birak is called even when Remove found nothing, because the return value of Remove
            // is ignored.
            satir.Birak();
            if (hesapla)
                Recalculate();
        }

        [ObservableProperty] private DispatchCapacityCalculator.FillView fill;
        [ObservableProperty] private int cases;
        [ObservableProperty] private decimal weightKg;
        [ObservableProperty] private decimal volumeM3;
        [ObservableProperty] private decimal pallets;
    }
}
