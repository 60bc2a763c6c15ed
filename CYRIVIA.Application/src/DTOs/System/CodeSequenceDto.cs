using System;

namespace CYRIVIA.Application.DTOs.System
{
    #region Ana DTO'lar

    /// <summary>
    /// Kod dizisi tam bilgi DTO'su
    /// </summary>
    public class CodeSequenceDto
    {
        /// <summary>
        /// Kod dizisi ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Benzersiz kod
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Görünen ad
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Açıklama
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Belge türü kodu
        /// </summary>
        public string DocumentType { get; set; }

        /// <summary>
        /// Belge türü adı (görünen)
        /// </summary>
        public string DocumentTypeName { get; set; }

        /// <summary>
        /// Numara önüne eklenen metin/format
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Numara sonuna eklenen metin
        /// </summary>
        public string Suffix { get; set; }

        /// <summary>
        /// Şu anki sayaç değeri
        /// </summary>
        public int CurrentNumber { get; set; }

        /// <summary>
        /// Numara padding uzunluğu
        /// </summary>
        public int NumberLength { get; set; }

        /// <summary>
        /// Artırma miktarı
        /// </summary>
        public int IncrementBy { get; set; }

        /// <summary>
        /// Yıl değişiminde sıfırla
        /// </summary>
        public bool ResetOnYear { get; set; }

        /// <summary>
        /// Ay değişiminde sıfırla
        /// </summary>
        public bool ResetOnMonth { get; set; }

        /// <summary>
        /// Prefix'e yıl ekle (BELGE-2025-00001)
        /// </summary>
        public bool IncludeYear { get; set; }

        /// <summary>
        /// Prefix'e ay ekle (BELGE-202512-00001)
        /// </summary>
        public bool IncludeMonth { get; set; }

        /// <summary>
        /// Son sıfırlama yılı
        /// </summary>
        public int? LastResetYear { get; set; }

        /// <summary>
        /// Son sıfırlama ayı
        /// </summary>
        public int? LastResetMonth { get; set; }

        /// <summary>
        /// Varsayılan kayıt mı?
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Öncelik (varsayılan bulma)
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Aktif mi?
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Oluşturulma tarihi
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Son değiştirilme tarihi
        /// </summary>
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// Örnek numara (preview)
        /// </summary>
        public string SampleNumber { get; set; }

        /// <summary>
        /// Format açıklaması
        /// </summary>
        public string FormatDisplay { get; set; }
    }

    /// <summary>
    /// Kod dizisi oluşturma DTO'su
    /// </summary>
    public class CreateCodeSequenceDto
    {
        /// <summary>
        /// Benzersiz kod (belge türü değiştiğinde otomatik oluşturulur)
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Görünen ad
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Açıklama
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Belge türü kodu
        /// </summary>
        public string DocumentType { get; set; }

        /// <summary>
        /// Numara önüne eklenen metin
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Numara sonuna eklenen metin
        /// </summary>
        public string Suffix { get; set; }

        /// <summary>
        /// Başlangıç numarası
        /// </summary>
        public int CurrentNumber { get; set; }

        /// <summary>
        /// Numara padding uzunluğu
        /// </summary>
        public int NumberLength { get; set; } = 4;

        /// <summary>
        /// Artırma miktarı
        /// </summary>
        public int IncrementBy { get; set; } = 1;

        /// <summary>
        /// Yıl değişiminde sıfırla
        /// </summary>
        public bool ResetOnYear { get; set; }

        /// <summary>
        /// Ay değişiminde sıfırla
        /// </summary>
        public bool ResetOnMonth { get; set; }

        /// <summary>
        /// Prefix'e yıl ekle
        /// </summary>
        public bool IncludeYear { get; set; }

        /// <summary>
        /// Prefix'e ay ekle
        /// </summary>
        public bool IncludeMonth { get; set; }

        /// <summary>
        /// Varsayılan yap
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Öncelik
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Aktif mi?
        /// </summary>
        public bool IsActive { get; set; } = true;
    }

    /// <summary>
    /// Kod dizisi güncelleme DTO'su
    /// </summary>
    public class UpdateCodeSequenceDto : CreateCodeSequenceDto
    {
        /// <summary>
        /// Kod dizisi ID
        /// </summary>
        public int Id { get; set; }
    }

    #endregion

    #region Filtre DTO'ları

    /// <summary>
    /// Kod dizisi filtreleme DTO'su
    /// </summary>
    public class CodeSequenceFilterDto
    {
        /// <summary>
        /// Serbest metin araması (kod, ad, açıklama)
        /// </summary>
        public string SearchText { get; set; }

        /// <summary>
        /// Belge türü filtresi
        /// </summary>
        public string DocumentType { get; set; }

        /// <summary>
        /// Aktif/Pasif filtresi
        /// </summary>
        public bool? IsActive { get; set; }

        /// <summary>
        /// Sadece varsayılanlar
        /// </summary>
        public bool? IsDefault { get; set; }

        /// <summary>
        /// Sayfa numarası
        /// </summary>
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Sayfa boyutu
        /// </summary>
        public int PageSize { get; set; } = 50;

        /// <summary>
        /// Sıralama alanı
        /// </summary>
        public string SortBy { get; set; } = "Code";

        /// <summary>
        /// Azalan sıralama
        /// </summary>
        public bool SortDescending { get; set; }
    }

    #endregion

    #region Yardımcı DTO'lar

    /// <summary>
    /// Belge türü açıklama
    /// </summary>
    public class DocumentTypeItem
    {
        /// <summary>
        /// Code is the DocumentType value stored on a sequence, and Name is the label shown for it.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Fills DocumentTypeName on CodeSequenceDto for display.
        /// </summary>
        public string Name { get; set; }
    }

    #endregion
}
