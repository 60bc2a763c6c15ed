/*
 * Loads one invoice from the Valretor 2013 database by its document key. FetchDetailAsync opens a
 * single connection and reads the header from the purchase or sales header table. It then reads
 * the item lines from the matching line table and the accounting voucher rows from DB_ERP_FISDATA,
 * filling one Valretor2013InvoiceDetail. The three queries run in that order on the same key, and
 * a missing header does not stop the other two. The detail, line and voucher classes carry the
 * results, with totals and labels computed when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Valretor 2013 fatura detayı — DB_ALIMSICIL (alış) / DB_SATISSICIL (satış) başlık + satır
/// + DB_ERP_FISDATA opsiyonel muhasebe cascade'i.
/// </summary>
public static class Valretor2013DetailService
{
    /// <summary>Anahtara bağlı Valretor belgesinin başlığı + satırları + fişi.</summary>
    /// <param name="valretorDocKey">Valretor belge anahtarı (ASC_KNUM_TUR).</param>
    /// <param name="isPurchase">True=alış (DB_ALIMSICIL) / False=satış (DB_SATISSICIL).</param>
    public static async Task<Valretor2013InvoiceDetail?> FetchDetailAsync(
        string connectionString,
        string valretorDocKey,
        bool isPurchase,
        CancellationToken ct = default)
    {
        // A blank or whitespace key returns null before any connection is opened.
        if (string.IsNullOrWhiteSpace(valretorDocKey))
        {
            return null;
        }

        // Every query compares against RTRIM of the stored key, so trimming here lets a padded
        // input match a padded stored value.
        string key = valretorDocKey.Trim();
        // Only these fixed literals, chosen by isPurchase, are placed into the SQL text; the key
        // always goes in as the @k parameter.
        string headerTable = isPurchase ? "DB_ALIMSICIL" : "DB_SATISSICIL";
        string lineTable = isPurchase ? "DB_ALIMDATA" : "DB_SATISDATA";

        using SqlConnection conn = new(connectionString);
        // The three commands below share this one connection, and each reader is disposed at the
        // end of its block before the next command runs, so only one reader is open at a time.
        await conn.OpenAsync(ct);

        var detail = new Valretor2013InvoiceDetail
        {
            ValretorDocKey = key,
            IsPurchase = isPurchase
        };

        string headerSql = $@"
            SELECT RTRIM(ASC_KNUM_TUR) AS DocKey, RTRIM(ISNULL(ASC_NUM,'')) AS Num, ASC_TAR AS Tar,
                   RTRIM(ISNULL(ASC_CHNO,'')) AS ChNo, RTRIM(ISNULL(ASC_CHADI,'')) AS ChAdi,
                   RTRIM(ISNULL(ASC_VN,'')) AS Vkn, RTRIM(ISNULL(ASC_TIP,'')) AS Tip,
                   ISNULL(ASC_TOP,0) AS Top0, ISNULL(ASC_ISK,0) AS Isk, ISNULL(ASC_KDV,0) AS Kdv
            FROM {headerTable} WITH (NOLOCK) WHERE RTRIM(ASC_KNUM_TUR) = @k";

        // Only the first matching header row is read; with no row, the header fields keep their
        // defaults and HeaderMissing is set.
        using (SqlCommand cmd = new(headerSql, conn))
        {
            cmd.Parameters.AddWithValue("@k", key);
            using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
            {
                // The ISNULL and RTRIM wrappers in the query keep these string and number reads
                // from meeting DBNull or padding; ASC_TAR is the one column read without a
                // wrapper, which is why its value is matched by type.
                detail.ValretorDocNumber = r.GetString(1);
                // The date column may hold a date value or text; NULL, an empty value or text in
                // neither known format leaves InvoiceDate null.
                detail.InvoiceDate = r.GetValue(2) switch
                {
                    DateTime tarDate => tarDate,
                    string tarText => ParseValretorDate(tarText.Trim()),
                    _ => null
                };
                detail.PartnerCode = r.GetString(3);
                detail.PartnerName = r.GetString(4);
                detail.PartnerVkn = r.GetString(5);
                detail.InvoiceType = r.GetString(6);
                detail.SubTotal = r.GetDecimal(7);
                detail.Discount = r.GetDecimal(8);
                detail.TaxAmount = r.GetDecimal(9);
            }
            else
            {
                // Lines and voucher rows are still loaded for a key without a header.
                detail.HeaderMissing = true;
            }
        }

        // Lines come back in ADT_KNUM_SIRA order, which is the order they are added to Lines.
        string lineSql = $@"
            SELECT RTRIM(ISNULL(ADT_STNO,'')) AS Kod, RTRIM(ISNULL(ADT_STADI,'')) AS Ad,
                   ISNULL(ADT_ADET,0) AS Adet, ISNULL(ADT_FIYAT,0) AS Fiyat,
                   ISNULL(ADT_KDVY,0) AS KdvY, RTRIM(ISNULL(ADT_BIRIM,'')) AS Birim,
                   ISNULL(ADT_ISK1,0) AS Isk1
            FROM {lineTable} WITH (NOLOCK) WHERE RTRIM(ADT_KNUM) = @k ORDER BY ADT_KNUM_SIRA";

        using (SqlCommand cmd = new(lineSql, conn))
        {
            cmd.Parameters.AddWithValue("@k", key);
            using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                decimal qty = r.GetDecimal(2);
                decimal price = r.GetDecimal(3);
                // LineTotal is quantity times unit price only; neither DiscountPercent nor VatRate
                // reduces or raises it. For example, 3 × 12.50 gives 37.50 even when ISK1 is 10.
                detail.Lines.Add(new Valretor2013DetailLine
                {
                    ProductCode = r.GetString(0),
                    ProductName = r.GetString(1),
                    Quantity = qty,
                    UnitPrice = price,
                    VatRate = r.GetDecimal(4),
                    Unit = r.GetString(5),
                    DiscountPercent = r.GetDecimal(6),
                    LineTotal = qty * price
                });
            }
        }

        // A document may have no voucher rows, which leaves VoucherLines empty and HasVoucher
        // false.
        string fisSql = @"
            SELECT RTRIM(ISNULL(FSD_MNUM_SIRA,'')) AS FisSira, RTRIM(ISNULL(FSD_CHNO,'')) AS Hesap,
                   RTRIM(ISNULL(FSD_CHADI,'')) AS HesapAd, ISNULL(FSD_BOR,0) AS Bor,
                   ISNULL(FSD_ALA,0) AS Ala, RTRIM(ISNULL(FSD_ACIK,'')) AS Aciklama
            FROM DB_ERP_FISDATA WITH (NOLOCK) WHERE RTRIM(FSD_KNUM) = @k ORDER BY FSD_MNUM_SIRA";

        using (SqlCommand cmd = new(fisSql, conn))
        {
            cmd.Parameters.AddWithValue("@k", key);
            using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                string fisRaw = r.GetString(0);
                // VoucherNo comes from the first non-empty FSD_MNUM_SIRA in sort order, keeping
                // the text before the first double space. For example, "000123  5" yields
                // "000123". RTRIM in the query ensures a non-empty value has at least one piece,
                // so [0] exists.
                if (string.IsNullOrEmpty(detail.VoucherNo) && fisRaw.Length > 0)
                {
                    detail.VoucherNo = fisRaw.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                }

                detail.VoucherLines.Add(new Valretor2013VoucherLine
                {
                    AccountCode = r.GetString(1),
                    AccountName = r.GetString(2),
                    Debit = r.GetDecimal(3),
                    Credit = r.GetDecimal(4),
                    Description = r.GetString(5)
                });
            }
        }

        return detail;
    }

    /// <summary>
    /// Tries eight digits as year, month and day with no separators, then day.month.year with dots,
    /// both with the invariant culture. Any other text, or an invalid day, returns null.
    /// </summary>
    private static DateTime? ParseValretorDate(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        if (DateTime.TryParseExact(s, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime d1))
        {
            return d1;
        }

        if (DateTime.TryParseExact(s, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime d2))
        {
            return d2;
        }

        return null;
    }
}

public class Valretor2013InvoiceDetail
{
    public string ValretorDocKey { get; set; } = "";
    public bool IsPurchase { get; set; }
    public string ValretorDocNumber { get; set; } = "";
    public bool HeaderMissing { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public string PartnerCode { get; set; } = "";
    public string PartnerName { get; set; } = "";
    public string PartnerVkn { get; set; } = "";
    public string InvoiceType { get; set; } = "";
    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxAmount { get; set; }
    /// <summary>
    /// Discount is subtracted and tax added to the header subtotal, e.g. 1000 − 50 + 190 = 1140.
    /// The total is not computed from Lines.
    /// </summary>
    public decimal GrandTotal => SubTotal - Discount + TaxAmount;
    public List<Valretor2013DetailLine> Lines { get; set; } = new();

    /// <summary>En küçük fiş numarası (FSD_MNUM_SIRA prefix).</summary>
    public string VoucherNo { get; set; } = "";
    public List<Valretor2013VoucherLine> VoucherLines { get; set; } = new();
    /// <summary>
    /// Both voucher totals are summed afresh on every read, so they follow any change to
    /// VoucherLines.
    /// </summary>
    public decimal VoucherDebitTotal => VoucherLines.Sum(l => l.Debit);
    public decimal VoucherCreditTotal => VoucherLines.Sum(l => l.Credit);
    public bool HasVoucher => VoucherLines.Count > 0;

    /// <summary>
    /// The partner is the seller ("Satıcı") on a purchase and the customer ("Müşteri") on a sale.
    /// </summary>
    public string PartnerLabel => IsPurchase ? "Satıcı" : "Müşteri";
}

public class Valretor2013DetailLine
{
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal VatRate { get; set; }
    public string Unit { get; set; } = "";
    public decimal LineTotal { get; set; }
}

public class Valretor2013VoucherLine
{
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string Description { get; set; } = "";
}
