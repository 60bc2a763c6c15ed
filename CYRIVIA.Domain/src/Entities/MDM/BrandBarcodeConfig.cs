/*
 * Holds one brand's barcode numbering state for a prefix and purpose, and derives the next number,
 * a preview string and the remaining capacity from it. The derived members read the stored
 * counter, step, hint, length and ceiling directly, so editing any of these changes every result.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Firma bazli barkod sequence yonetimi.
    /// Her firmanin kendi prefix + sequence araligi bu tabloda tutulur.
    /// </summary>
    public class BrandBarcodeConfig : AuditableEntity
    {
        public int BrandId { get; set; }
        public int BarcodePrefixId { get; set; }

        public int CurrentSequence { get; set; } = 0;
        public int SequenceLength { get; set; } = 5;
        public int IncrementBy { get; set; } = 1;

        public BarcodePurpose Purpose { get; set; } = BarcodePurpose.Product;
        public bool IsDefault { get; set; }

        public BarcodeAllocationMode AllocationMode { get; set; } = BarcodeAllocationMode.GapFill;

        public int SequenceFloor { get; set; } = 1;

        [global::System.ComponentModel.DataAnnotations.MaxLength(200)]
        public string? Description { get; set; }

        public int? SequenceCeiling { get; set; }

        public int NextFreeHint { get; set; } = 0;

        public DateTime? LastRealignedAt { get; set; }

        public virtual Brand? Brand { get; set; }
        public virtual BarcodePrefix? BarcodePrefix { get; set; }

        /// <summary>
        /// Takes the larger of the hint and the stepped counter: current 41, step 1 and hint 0 give
        /// 42, while hint 50 gives 50.
        /// </summary>
        public int NextSequence => Math.Max(NextFreeHint, CurrentSequence + IncrementBy);

        /// <summary>
        /// Pads to SequenceLength, so 42 with length 5 becomes 00042.
        /// </summary>
        public string NextBarcodePreview =>
            (BarcodePrefix?.CountryCode ?? "869") +
            (BarcodePrefix?.PrefixCode ?? "XXXX") +
            NextSequence.ToString().PadLeft(SequenceLength, '0') +
            "X";

        /// <summary>
        /// Without a ceiling, length 5 gives 99999; RemainingBarcodes subtracts CurrentSequence,
        /// not NextSequence.
        /// </summary>
        public int MaxSequence => SequenceCeiling ?? (int)Math.Pow(10, SequenceLength) - 1;
        public int RemainingBarcodes => MaxSequence - CurrentSequence;
    }
}
