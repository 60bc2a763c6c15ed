namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Alerjen tanımı ve yasal zorunlu etiketleme metinleri.
    /// "Ambalaj Üzerine Basılacak/Basılmayacak Alerjenler" tablolarının karşılığı.
    /// </summary>
    public class Allergen : BaseEntity
    {
        /// <summary>
        /// Alerjen kodu (Portal'daki ALLERGEN_CODE_1..N alanına gider).
        /// Örnek: GLUTEN veya GLUTEN_WITH_LABEL (etikette yazan varyant)
        /// </summary>
        public string AllergenCode { get; set; }

        /// <summary>Türkçe ad: "Glüten"</summary>
        public string AllergenName { get; set; }

        /// <summary>İngilizce ad: "Gluten"</summary>
        public string? AllergenNameEn { get; set; }

        /// <summary>Açıklama</summary>
        public string Description { get; set; }

        /// <summary>
        /// Etikette kutu üzerine yazılacak yasal metin.
        /// Ör: "GLÜTEN İÇERMEKTEDİR !!!" veya "SÜT ÜRÜNÜ İÇERMEKTEDİR !!!"
        /// </summary>
        public string LabelWarningText { get; set; }

        /// <summary>İkon/sembol dosya yolu</summary>
        public string? IconPath { get; set; }

        /// <summary>Sıralama</summary>
        public int SortOrder { get; set; }

        /// <summary>Navigation: Bu alerjeni içeren ürünler</summary>
        public virtual ICollection<ProductAllergen> ProductAllergens { get; set; } = new List<ProductAllergen>();
    }
}
