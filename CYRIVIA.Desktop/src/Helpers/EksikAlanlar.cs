/*
 * Collects the names of missing or invalid fields through chained Ekle calls, which record a name
 * only when its condition is true, then reports whether any were found and joins them, in
 * insertion order and duplicates included, into one message.
 */
using System.Collections.Generic;

namespace CYRIVIA.Desktop.Helpers
{
    /// <summary>
    /// Kaydetmeden önce eksik veya geçersiz alanları toplar.
    /// </summary>
    public sealed class EksikAlanlar
    {
        private readonly List<string> _alanlar = new();

        public EksikAlanlar Ekle(bool eksikMi, string alanAdi)
        {
            if (eksikMi)
            {
                _alanlar.Add(alanAdi);
            }
            return this;
        }

        public bool VarMi => _alanlar.Count > 0;

        public string Mesaj => "Kaydedilemedi — eksik/geçersiz alanlar: " + string.Join(" · ", _alanlar);
    }
}
