using System.Text;

namespace CYRIVIA.Domain.Helpers
{
    /// <summary>
    /// Türkçe-kayıtsız metin eşleme yardımcısı. Hem sorgu hem depolanan metin taraflarını
    /// aynı biçimde katlar: Katla("ı") == Katla("i") == "I".
    /// </summary>
    public static class TurkishText
    {
        /// <summary>Türkçe-kayıtsız katlama: Türkçe/şapkalı harfleri sadeleştir + büyük harf ('i'/'ı'→'I').</summary>
        public static string Katla(string? metin)
        {
            if (string.IsNullOrEmpty(metin)) return string.Empty;
            var sb = new StringBuilder(metin.Length);
            foreach (var ch in metin)
            {
                // Only the listed letters are folded. Other accented letters such as 'é' are only
                // uppercased and keep their accent. Each input char gives exactly one output char.
                sb.Append(ch switch
                {
                    'I' or 'i' or 'İ' or 'ı' => 'I',
                    'Ş' or 'ş' => 'S',
                    'Ğ' or 'ğ' => 'G',
                    'Ç' or 'ç' => 'C',
                    'Ö' or 'ö' => 'O',
                    'Ü' or 'ü' => 'U',
                    'Â' or 'â' => 'A',
                    'Î' or 'î' => 'I',
                    'Û' or 'û' => 'U',
                    _ => char.ToUpperInvariant(ch),
                });
            }
            return sb.ToString();
        }

        /// <summary>
        /// Metni katlanmış kelimelere böl: alfanümerik kümeler, en az 2 karakter;
        /// tek karakterlik kümeler atılır.
        /// </summary>
        public static List<string> Kelimeler(string? metin)
        {
            var katli = Katla(metin);
            var parcalar = new List<string>();
            var sb = new StringBuilder();
            foreach (var ch in katli)
            {
                // Splitting happens after folding. "1,5 kg" splits into "1", "5" and "KG", and the
                // two single digits are dropped.
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
                else
                {
                    if (sb.Length > 1) parcalar.Add(sb.ToString());
                    sb.Clear();
                }
            }
            // The last word has no separator after it, so it has to be added here.
            if (sb.Length > 1) parcalar.Add(sb.ToString());
            return parcalar;
        }

        /// <summary>
        /// Kelime kümeleri üzerinden Jaccard benzerliği (0.0–1.0, 4 basamağa yuvarlanır).
        /// İki tarafta da rakamlı kelime varsa rakamlı kelimelerin eşleşme oranıyla
        /// harmanlanır (0.6 / 0.4); yalnız bir tarafta rakamlı kelime varsa skor ×0.75.
        /// </summary>
        public static double Benzerlik(string? a, string? b)
        {
            var parçalarA = Kelimeler(a);
            var parçalarB = Kelimeler(b);
            // If either side has no words of 2+ characters, the score is 0, even when both inputs
            // are identical.
            if (parçalarA.Count == 0 || parçalarB.Count == 0) return 0;
            var setA = new HashSet<string>(parçalarA);
            var setB = new HashSet<string>(parçalarB);
            var ortak = setA.Count(x => setB.Contains(x));
            var birlik = setA.Count + setB.Count - ortak;
            var skor = birlik == 0 ? 0d : (double)ortak / birlik; // Jaccard

            // Rakam içeren kelimeler (miktar/birim) ayrıca karşılaştırılır.
            var sayılarA = setA.Where(x => x.Any(char.IsDigit)).ToHashSet();
            var sayılarB = setB.Where(x => x.Any(char.IsDigit)).ToHashSet();
            // "Süt 1L" vs "Sut 2L": Jaccard gives 1/3 and the digit match gives 0/1, so 0.333*0.6
            // + 0 = 0.2.
            if (sayılarA.Count > 0 && sayılarB.Count > 0)
            {
                var eşleşme = (double)sayılarA.Count(x => sayılarB.Contains(x)) / Math.Max(sayılarA.Count, sayılarB.Count);
                skor = skor * 0.6 + eşleşme * 0.4;
            }
            // Yalnız bir tarafta rakamlı kelime varsa ceza.
            else if (sayılarA.Count != sayılarB.Count)
            {
                // This is reached only when exactly one side has digit words. When neither side
                // has any, the plain Jaccard score is left unchanged.
                skor *= 0.75;
            }

            return Math.Round(skor, 4);
        }
    }
}
