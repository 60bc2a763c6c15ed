namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Ürüne bağlı alerjen (Product-Allergen ilişkisi).
    /// Bir ürünün hangi alerjenleri içerdiğini ve içerik tipini tutar.
    /// </summary>
    public class ProductAllergen : BaseEntity
    {
        /// <summary>Ürün Id</summary>
        public int ProductId { get; set; }

        /// <summary>Alerjen Id</summary>
        public int AllergenId { get; set; }

        /// <summary>
        /// İçerik tipi: İçerir, Eser miktar, Olası çapraz bulaşma.
        /// </summary>
        public AllergenContentType ContentType { get; set; }

        /// <summary>Bileşen kaynağı (Ör: "Emülgatör" 🡒 'Lehitin (Soya)', 'Baharat' 🡒 'Kırmızı biber (Kereviz)')</summary>
        public string? Source { get; set; }

        /// <summary>Özel notlar (etikette görünsün mü vb.)</summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Required navigation to the product named by ProductId; the pair ProductId and AllergenId
        /// ties one allergen to one product.
        /// </summary>
        public virtual Product Product { get; set; }

        /// <summary>
        /// Required navigation to the allergen named by AllergenId; ContentType says how the
        /// product contains it.
        /// </summary>
        public virtual Allergen Allergen { get; set; }
    }
}
