/*
 * Turns a UBL-TR XML string into a self-contained HTML page. RenderHtml parses the document and
 * writes a header with ID, date, time and ETTN. It then adds sender and receiver boxes built by
 * Taraf, any notes, and a line table whose element names and columns depend on DocType. All
 * lookups go through Deger and Yol, which match child elements by local name and return an empty
 * string when something is missing, so an incomplete document renders with blanks. Every value
 * passes through E for HTML encoding.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// UBL-TR belge XML'inden (e-İrsaliye DespatchAdvice, e-Fatura Invoice) okunabilir bir HTML
/// görünümü üretir: belge başlığı, gönderici/alıcı, notlar ve satırlar. Taslak görünümde
/// belgenin henüz gönderilmediği başlıkta belirtilir.
/// </summary>
public sealed class EBelgeRenderService
{
    public enum DocType { EIrsaliye, EFatura }

    public string RenderHtml(string ublXml, DocType docType, bool draft = false)
    {
        // XDocument.Parse throws on malformed XML, so bad input surfaces as an exception rather
        // than a partial page.
        var root = XDocument.Parse(ublXml).Root!;
        var sb = new StringBuilder();
        var baslik = docType == DocType.EIrsaliye ? "e-İrsaliye" : "e-Fatura";
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(E(baslik + " " + Deger(root, "ID")))
          .Append("</title><style>body{font-family:Segoe UI,Arial;font-size:12px;margin:24px}")
          .Append("table{border-collapse:collapse;width:100%}th,td{border:1px solid #999;padding:4px}")
          .Append("th{background:#eee}.taslak{color:#b00;font-weight:bold;font-size:16px}.kutu{display:inline-block;vertical-align:top;width:48%}</style></head><body>");
        // The draft banner is written before the heading, so it is the first thing shown.
        if (draft) sb.Append("<div class=\"taslak\">TASLAK — GİB'e gönderilmemiş belge</div>");
        sb.Append("<h2>").Append(E(baslik)).Append("</h2><p>Belge No: <b>").Append(E(Deger(root, "ID")))
          .Append("</b><br>Tarih: ").Append(E(Deger(root, "IssueDate"))).Append(' ').Append(E(Deger(root, "IssueTime")))
          .Append("<br>ETTN: ").Append(E(Deger(root, "UUID"))).Append("</p>");

        // Despatch advices and invoices name their party containers differently, so the pair of
        // element names is chosen by type.
        var (gonderen, alici) = docType == DocType.EIrsaliye
            ? ("DespatchSupplierParty", "DeliveryCustomerParty")
            : ("AccountingSupplierParty", "AccountingCustomerParty");
        sb.Append(Taraf(root, gonderen, "Gönderici")).Append(Taraf(root, alici, "Alıcı"));

        // Only direct Note children of the root are printed.
        foreach (var not in root.Elements().Where(e => e.Name.LocalName == "Note"))
            sb.Append("<p>Not: ").Append(E(not.Value)).Append("</p>");

        var satirAdi = docType == DocType.EIrsaliye ? "DespatchLine" : "InvoiceLine";
        var miktarAdi = docType == DocType.EIrsaliye ? "DeliveredQuantity" : "InvoicedQuantity";
        // The Tutar header is added only for invoices, matching the extra cell written for each
        // invoice line, so headers and rows keep the same column count.
        sb.Append("<table><tr><th>#</th><th>Ürün</th><th>Miktar</th><th>Birim</th>");
        if (docType == DocType.EFatura) sb.Append("<th>Tutar</th>");
        sb.Append("</tr>");
        var sira = 0;
        foreach (var satir in root.Elements().Where(e => e.Name.LocalName == satirAdi))
        {
            var miktar = satir.Elements().FirstOrDefault(e => e.Name.LocalName == miktarAdi);
            var urun = satir.Elements().FirstOrDefault(e => e.Name.LocalName == "Item");
            // The row counter starts at 1. A line without an Item element gets an empty product
            // name, and the unit comes from the quantity's unitCode attribute, empty when absent.
            sb.Append("<tr><td>").Append(++sira).Append("</td><td>").Append(E(urun is null ? "" : Deger(urun, "Name")))
              .Append("</td><td style=\"text-align:right\">").Append(E(miktar?.Value ?? ""))
              .Append("</td><td>").Append(E(miktar?.Attribute("unitCode")?.Value ?? "")).Append("</td>");
            if (docType == DocType.EFatura)
                sb.Append("<td style=\"text-align:right\">").Append(E(Deger(satir, "LineExtensionAmount"))).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        if (docType == DocType.EFatura)
        {
            // The payable total is printed only when a LegalMonetaryTotal element exists.
            var toplam = root.Elements().FirstOrDefault(e => e.Name.LocalName == "LegalMonetaryTotal");
            if (toplam != null)
                sb.Append("<p>Ödenecek Tutar: <b>").Append(E(Deger(toplam, "PayableAmount"))).Append("</b></p>");
        }
        return sb.Append("</body></html>").ToString();
    }

    private static string Taraf(XElement root, string kapsayici, string etiket)
    {
        // Finds the Party inside the container. A missing container or party returns an empty
        // string, so that box is left out of the page.
        var parti = root.Elements().FirstOrDefault(e => e.Name.LocalName == kapsayici)?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "Party");
        if (parti is null) return "";
        var ad = Yol(parti, "PartyName", "Name");
        // Falls back to the person's first and family names when there is no party name. Trim
        // drops the joining space when one of the two is missing.
        if (ad.Length == 0)
            ad = (Yol(parti, "Person", "FirstName") + " " + Yol(parti, "Person", "FamilyName")).Trim();
        var adres = parti.Elements().FirstOrDefault(e => e.Name.LocalName == "PostalAddress");
        // Address parts are joined in order: street, building, subdivision, city, postal code.
        // Empty parts are skipped.
        var adresMetni = adres is null ? "" : string.Join(" ", new[] { "StreetName", "BuildingNumber", "CitySubdivisionName", "CityName", "PostalZone" }
            .Select(n => Deger(adres, n)).Where(v => v.Length > 0));
        return $"<div class=\"kutu\"><b>{E(etiket)}</b><br>{E(ad)}<br>VKN/TCKN: {E(Yol(parti, "PartyIdentification", "ID"))}<br>{E(adresMetni)}</div>";
    }

    /// <summary>
    /// Matches on local name, so namespace prefixes do not matter. It takes the first match and
    /// trims its text.
    /// </summary>
    private static string Deger(XElement e, string ad) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == ad)?.Value.Trim() ?? "";

    private static string Yol(XElement e, string ust, string ad)
    {
        var u = e.Elements().FirstOrDefault(x => x.Name.LocalName == ust);
        return u is null ? "" : Deger(u, ad);
    }

    /// <summary>
    /// Encoding keeps characters such as &lt; and &amp; in the XML text from breaking the HTML
    /// markup.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
}
