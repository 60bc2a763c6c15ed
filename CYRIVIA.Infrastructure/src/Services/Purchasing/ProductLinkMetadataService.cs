/*
 * Downloads a product page and fills a ProductLinkMetadata from its meta tags, its <title> and a
 * schema.org Product JSON-LD block. FetchAsync sets the host as the site name and fetches the
 * HTML. Meta values are written first. JsonLdOku then fills only the fields that are still null,
 * so meta tags take precedence over JSON-LD. A malformed URL, a failed request, a non-success
 * status or a timeout ends the call early with whatever was already set, never with an exception
 * from those cases.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>Bir ürün sayfasından okunan tanıtıcı bilgiler; bulunamayan alan null kalır.</summary>
public sealed class ProductLinkMetadata
{
    public string? Title { get; set; }
    public string? Code { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? Description { get; set; }
    public decimal? Price { get; set; }
    public string? ImageUrl { get; set; }
    public string? SellerName { get; set; }
    public string? SiteName { get; set; }
    /// <summary>True when Title was not read from the page but guessed from the link's path.</summary>
    public bool FromSlug { get; set; }
}

/// <summary>
/// Ürün linkinin sayfasını indirir ve Open Graph / ürün meta etiketlerinden ve schema.org Product
/// JSON-LD bloğundan başlık, kod, marka, fiyat, görsel, satıcı ve site adını okur. Sayfa
/// alınamazsa yalnız site adı (alan adı) dolu bir sonuç döner.
/// </summary>
public sealed class ProductLinkMetadataService : IProductLinkMetadataService
{
    /// <summary>
    /// A single shared client for every call. The 10-second timeout surfaces as a
    /// TaskCanceledException, which FetchAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<ProductLinkMetadata> FetchAsync(string url, CancellationToken ct = default)
    {
        var meta = new ProductLinkMetadata();
        // A relative or unparsable URL returns a completely empty result, with SiteName also null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return meta;
        meta.SiteName = uri.Host.Replace("www.", "");

        string html;
        try
        {
            using var istek = new HttpRequestMessage(HttpMethod.Get, uri);
            istek.Headers.UserAgent.ParseAdd("Mozilla/5.0 (compatible; CYRIVIA)");
            // Cancellation by the caller also surfaces here as a TaskCanceledException and is
            // caught below, so it returns the partial result instead of propagating.
            using var yanit = await Http.SendAsync(istek, ct);
            if (!yanit.IsSuccessStatusCode) return meta;
            html = await yanit.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return meta;
        }

        // og:site_name overrides the host-derived name only when the page provides a non-blank
        // value.
        meta.SiteName = Meta(html, "og:site_name") ?? meta.SiteName;
        meta.Title = Meta(html, "og:title") ?? Baslik(html);
        meta.Description = Meta(html, "og:description") ?? Meta(html, "description");
        meta.ImageUrl = Meta(html, "og:image");
        meta.Brand = Meta(html, "product:brand") ?? Meta(html, "og:brand");
        meta.Price = Fiyat(Meta(html, "product:price:amount") ?? Meta(html, "og:price:amount"));
        // Must run after the meta reads, because it uses ??= and so only fills gaps.
        JsonLdOku(html, meta);
        return meta;
    }

    private static string? Meta(string html, string ad)
    {
        // Scans every <meta> tag in order; the first tag whose property, or otherwise name,
        // matches case-insensitively and has non-blank content wins.
        var etiketler = Regex.Matches(html, "<meta\\s[^>]*>", RegexOptions.IgnoreCase);
        foreach (Match etiket in etiketler)
        {
            var e = etiket.Value;
            var isim = Nitelik(e, "property") ?? Nitelik(e, "name");
            if (string.Equals(isim, ad, StringComparison.OrdinalIgnoreCase))
            {
                var deger = Nitelik(e, "content");
                if (!string.IsNullOrWhiteSpace(deger)) return WebUtility.HtmlDecode(deger).Trim();
            }
        }
        return null;
    }

    private static string? Nitelik(string etiket, string ad)
    {
        // Reads only quoted values, either double or single quotes; group 2 holds the
        // double-quoted form and group 3 the single-quoted one.
        var m = Regex.Match(etiket, $"\\b{ad}\\s*=\\s*(\"([^\"]*)\"|'([^']*)')", RegexOptions.IgnoreCase);
        return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
    }

    private static string? Baslik(string html)
    {
        // Singleline lets a title span line breaks; the lazy match takes the first title element.
        var m = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
    }

    private static decimal? Fiyat(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // Strips currency symbols and spaces, keeping digits and separators; for example "₺
        // 1.234,56" becomes "1.234,56".
        var temiz = Regex.Replace(metin, "[^0-9.,]", "");
        // "1.234,56" (TR) ve "1,234.56" biçimleri: son ayraç ondalık sayılır.
        var son = Math.Max(temiz.LastIndexOf(','), temiz.LastIndexOf('.'));
        // Traced: for "1.234,56" the last separator is at index 5 with 2 digits after it, so the
        // result is "1234.56". For "1,234" there are 3 digits after the last separator, so every
        // separator is dropped, giving 1234. A text with no digits fails to parse, and zero or
        // negative values also return null.
        if (son >= 0 && temiz.Length - son - 1 <= 2)
            temiz = temiz[..son].Replace(",", "").Replace(".", "") + "." + temiz[(son + 1)..];
        else
            temiz = temiz.Replace(",", "").Replace(".", "");
        return decimal.TryParse(temiz, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : null;
    }

    private static void JsonLdOku(string html, ProductLinkMetadata meta)
    {
        // Blocks are tried in document order; a block that is not valid JSON is skipped by the
        // catch below.
        foreach (Match blok in Regex.Matches(html, "<script[^>]*application/ld\\+json[^>]*>(.*?)</script>",
                     RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            try
            {
                using var doc = JsonDocument.Parse(blok.Groups[1].Value);
                var urun = UrunBul(doc.RootElement);
                if (urun is not JsonElement p) continue;
                meta.Title ??= Metin(p, "name");
                meta.Code ??= Metin(p, "sku") ?? Metin(p, "mpn") ?? Metin(p, "gtin13");
                meta.Model ??= Metin(p, "model");
                meta.Description ??= Metin(p, "description");
                meta.Brand ??= Metin(p, "brand");
                meta.ImageUrl ??= Metin(p, "image");
                if (p.TryGetProperty("offers", out var teklif))
                {
                    // When offers is an array, only its first offer supplies the price and the
                    // seller.
                    if (teklif.ValueKind == JsonValueKind.Array && teklif.GetArrayLength() > 0) teklif = teklif[0];
                    meta.Price ??= Fiyat(Metin(teklif, "price") ?? Metin(teklif, "lowPrice"));
                    meta.SellerName ??= Metin(teklif, "seller");
                }
                // Only the first block that contains a Product is used; later blocks are ignored.
                return;
            }
            catch (JsonException) { }
        }
    }

    private static JsonElement? UrunBul(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in e.EnumerateArray())
                if (UrunBul(x) is JsonElement bulunan) return bulunan;
            return null;
        }
        if (e.ValueKind != JsonValueKind.Object) return null;
        // Matches on the raw @type text, so an array such as ["Product","Thing"] also matches.
        // Otherwise the search continues into @graph, and arrays are searched depth-first.
        if (e.TryGetProperty("@type", out var tip) && tip.ToString().Contains("Product", StringComparison.OrdinalIgnoreCase))
            return e;
        return e.TryGetProperty("@graph", out var graf) ? UrunBul(graf) : null;
    }

    /// <summary>Metin, sayı, {name: ...} nesnesi veya dizinin ilk öğesi metne çevrilir.</summary>
    private static string? Metin(JsonElement e, string ad)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(ad, out var v)) return null;
        // An empty array becomes a default JsonElement, whose Undefined kind falls to null below.
        if (v.ValueKind == JsonValueKind.Array) v = v.GetArrayLength() > 0 ? v[0] : default;
        // Numbers keep their raw JSON text so Fiyat can parse them. Objects such as a brand or
        // seller resolve to their name, or else their url.
        return v.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString()!.Trim(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.Object => Metin(v, "name") ?? Metin(v, "url"),
            _ => null
        };
    }
}
