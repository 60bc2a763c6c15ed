using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CYRIVIA.Desktop.Services
{
    /// <summary>
    /// Türkçe Adres Ayrıştırıcı — kayıtlardaki adres string'lerini formun ayrı alanlarına böler:
    /// mahalle, cadde/sokak, kapı no ve sondaki "/" ile ayrılmış yerleşim parçaları.
    /// </summary>
    public static class TurkishAddressParser
    {
        /// <summary>Türkçe uppercase: I/i, Ö/ö, Ü/ü, Ş/ş, Ç/ç, Ğ/ğ → ASCII karşılıkları</summary>
        public static string Fold(string? s)
        {
            // A null or empty input gives an empty string, never null.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                sb.Append(c switch
                {
                    'i' or 'I' or 'İ' or 'ı' or 'ý' or 'Ý' => 'I',
                    'þ' or 'Þ' or 'Ş' or 'ş' => 'S',
                    'ç' or 'Ç' => 'C',
                    'ğ' or 'Ğ' or 'ð' or 'Ð' => 'G',
                    'ö' or 'Ö' => 'O',
                    'ü' or 'Ü' => 'U',
                    _ => char.ToUpperInvariant(c)
                });
            }
            return sb.ToString();
        }

        /// <summary>Adres string'ini ayrıştır</summary>
        public static ParsedAddressParts Parse(string addr)
        {
            if (string.IsNullOrWhiteSpace(addr))
                return new ParsedAddressParts(null, null, null, null, null, null);

            // Collapsing whitespace here lets the later patterns rely on single spaces between
            // tokens.
            string s = Regex.Replace(addr.Trim(), @"\s+", " ");

            string? mah = null;
            string? cad = null;
            string? il = null;
            string? ilce = null;

            // 1. Üç parçalı "A / B / C" bölümü; yoksa sondaki "A / B" bölümü
            var threePartMatch = Regex.Match(s, @"([\p{L}][\p{L}\.]*)\s*/\s*([\p{L}][\p{L}\.]*)\s*/\s*([\p{L}][\p{L}\.]*)");
            if (threePartMatch.Success)
            {
                mah = threePartMatch.Groups[1].Value.Trim();
                ilce = threePartMatch.Groups[2].Value.Trim();
                il = threePartMatch.Groups[3].Value.Trim();
                // Cut the matched segment out of the middle and rejoin the two sides with one
                // space, so later patterns never see the slash parts. Whitespace is collapsed
                // again because the cut leaves a double space.
                s = Regex.Replace((s.Substring(0, threePartMatch.Index) + " " + s.Substring(threePartMatch.Index + threePartMatch.Length)).Trim(), @"\s+", " ");
            }
            else
            {
                // Only a two-part "A / B" anchored at the end of the text is accepted here, and
                // its letters-only groups exclude dotted abbreviations. No neighbourhood is set in
                // this branch, so step 2 still runs.
                var tailMatch = Regex.Match(s, @"([\p{L}]+)\s*/\s*([\p{L}]+)\s*$");
                if (tailMatch.Success)
                {
                    ilce = tailMatch.Groups[1].Value.Trim();
                    il = tailMatch.Groups[2].Value.Trim();
                    s = s.Substring(0, tailMatch.Index).Trim();
                }
            }

            // 2. "X MAH." veya "X MAHALLESİ" pattern'i (mahalle henüz bulunmadıysa)
            // Mahalle adının mahalle kelimesinden önce geldiği
            // bir "word word MAH." pattern'i kabul ediyoruz (ör: "HACIOSMANBEY MAH.", "NALÇACI MAH.")
            if (string.IsNullOrEmpty(mah))
            {
                // The lazy repetition together with a left-to-right scan makes the match begin at
                // the first word that can start it. Street-type abbreviations cannot be name words,
                // so only the words after the last one end up in the neighbourhood value, together
                // with the marker itself.
                var mahMatch = Regex.Match(s, @"(?<![A-Za-zÇĞİÖŞÜçğıöşü0-9\.])((?!(?:SK|SOK|SOKAK|CAD|CADDES[İI]?|CD|BLV|BULVAR[Iı]?)\.?(?:\s|$))[A-Za-zÇĞİÖŞÜçğıöşü0-9\.]+(?:\s+(?!(?:SK|SOK|SOKAK|CAD|CADDES[İI]?|CD|BLV|BULVAR[Iı]?)\.?(?:\s|$))[A-Za-zÇĞİÖŞÜçğıöşü0-9\.]+)*?)\s+(MAH\.?|MAHALLES[İI]|MH\.?)(?=\s|$)",
                    RegexOptions.IgnoreCase);
                if (mahMatch.Success)
                    mah = mahMatch.Value.Trim();
            }

            // 3. "X SK./CD./BLV." pattern'i — özel bir ad veya bina + bir tür kısaltmayla
            // Ör: "KUPALY CAD.", "SOKAK SK.", "2. CAD.", "MERT LAB. BİNASI CAD."
            // Sokak adı = kısaltmanın hemen öncesindeki TEK TOKEN (lookbehind yok — pattern içinde match edilir).
            var cadMatch = Regex.Match(s, @"(\S+)\s+(SK\.?|SOK\.?|SOKAK|CAD\.?|CADDES[İI]?|CD\.?|BLV\.?|BULVAR[Iı]?)(?=\s|$)",
                RegexOptions.IgnoreCase);
            if (cadMatch.Success)
                cad = cadMatch.Value.Trim();

            // 4. Kapı No: "İÇ KAPI NO:8", "NO:3", "NO: 6"
            // "NO:" marker'ından sonraki ilk numeric kümeyi al (sokak ismindeki rakamı değil).
            // "Ç" (U+00C7) kasıtlı uppercase — str IgnoreCase ayrıca küçük "iÇ" varyantını yakalar.
            var icKapiMatch = Regex.Match(s, @"İÇ\s*KAPI\s*NO\s*:?\s*(\d[\w/\-]*)", RegexOptions.IgnoreCase);
            // Union: IgnoreCase zaten hem "NO" hem "no"/"No" yakalar (Türkçe culture bağımsız).
            var noMatch = Regex.Match(s, @"(?:^|\s)(?<!İÇ\s*KAPI\s*)NO\b\s*[:\.]?\s*(\d[\w/\-]*)", RegexOptions.IgnoreCase);

            // When both are present the result is "NO/İÇ KAPI NO", e.g. "NO:3 İÇ KAPI NO:8" gives
            // "3/8".
            string? kapiNo = noMatch.Success ? noMatch.Groups[1].Value.Trim().TrimEnd('.', ',') : null;
            string? icKapiNo = icKapiMatch.Success ? icKapiMatch.Groups[1].Value.Trim().TrimEnd('.', ',') : null;

            // İkisi aynı ise numara yalnızca bir kez kullanılır
            if (kapiNo != null && icKapiNo != null && kapiNo == icKapiNo)
                kapiNo = null;

            // Kapı no = ikisi varsa "NO/İÇ KAPI NO" formatı, yoksa bulunan tek değer
            string? finalKapiNo = kapiNo;
            if (icKapiNo != null) finalKapiNo = string.IsNullOrEmpty(finalKapiNo) ? icKapiNo : finalKapiNo + "/" + icKapiNo;

            // The third field is always null in this parser, and every other field stays null when
            // its pattern does not match.
            return new ParsedAddressParts(mah, cad, null, finalKapiNo, il, ilce);
        }
    }
}
