/*
 * Writes a sales order to an A4 PDF file with QuestPDF. GeneratePdf lays out a header with order,
 * customer, payment and contact details, followed by a seven-column line table, a right-aligned
 * totals block and optional notes. The footer holds a page counter. The static constructor calls
 * PdfEngine.EnsureInitialized once before the class is first used, so every generation happens
 * after engine setup.
 */
using CYRIVIA.Application.DTOs.Sales;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Desktop.Services;

/// <summary>Satış siparişi PDF'i: başlık, müşteri, kalemler ve toplamlar.</summary>
public class SalesOrderPdfService
{
    static SalesOrderPdfService()
    {
        // Placed in the static constructor, this runs before any instance is created, so
        // GeneratePdf never runs ahead of it.
        CYRIVIA.Reporting.PdfEngine.EnsureInitialized();
    }

    public void GeneratePdf(SalesOrderDto order, string filePath)
    {
        // The chained GeneratePdf at the end renders the whole document and writes it to filePath
        // in a single call.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(25);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Segoe UI"));

                page.Header().Column(c =>
                {
                    c.Item().Text($"SATIŞ SİPARİŞİ  {order.OrderNumber}").FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    c.Item().Text($"Tarih: {order.OrderDate:dd.MM.yyyy}  |  Durum: {order.StatusText}");
                    // The branch part is appended only when a branch name is present, so orders
                    // without one show just the customer code and name.
                    c.Item().Text($"Müşteri: {order.CustomerCode} {order.CustomerName}" +
                                  (string.IsNullOrEmpty(order.CustomerBranchName) ? "" : $"  /  Şube: {order.CustomerBranchName}"));
                    // The exchange rate is printed with four decimals, so 32.5 appears as 32.5000,
                    // with separators following the current culture.
                    c.Item().Text($"Vade: {order.PaymentTermName}  |  Para birimi: {order.CurrencyCode} ({order.ExchangeRate:N4})");
                    // The contact line appears only when an approver name is set. The other
                    // approver fields are printed as they are, even when empty.
                    if (!string.IsNullOrEmpty(order.ApprovedByName))
                        c.Item().Text($"Muhatap: {order.ApprovedByName} {order.ApprovedByTitle} {order.ApprovedByPhone} {order.ApprovedByEmail}");
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        // Seven columns: every column has a fixed width in points except the
                        // product name, which takes the remaining width.
                        table.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(25);
                            cd.ConstantColumn(70);
                            cd.RelativeColumn();
                            cd.ConstantColumn(55);
                            cd.ConstantColumn(60);
                            cd.ConstantColumn(40);
                            cd.ConstantColumn(70);
                        });
                        table.Header(h =>
                        {
                            // These labels must stay in the same count and order as the column
                            // definitions.
                            foreach (var t in new[] { "#", "Kod", "Ürün", "Miktar", "Fiyat", "İsk.%", "Tutar" })
                                h.Cell().BorderBottom(1).Padding(2).Text(t).Bold();
                        });
                        // Each detail adds exactly seven cells, and the table is filled cell by
                        // cell across rows. Adding or dropping one cell would shift every row
                        // after it.
                        foreach (var d in order.Details)
                        {
                            table.Cell().Padding(2).Text(d.LineNumber.ToString());
                            table.Cell().Padding(2).Text(d.ProductCode);
                            table.Cell().Padding(2).Text(d.ProductName);
                            table.Cell().Padding(2).AlignRight().Text($"{d.OrderedQuantity:N2}");
                            table.Cell().Padding(2).AlignRight().Text($"{d.UnitPrice:N2}");
                            table.Cell().Padding(2).AlignRight().Text($"{d.DiscountPercentage:N2}");
                            table.Cell().Padding(2).AlignRight().Text($"{d.LineTotal:N2}");
                        }
                    });

                    col.Item().PaddingTop(8).AlignRight().Column(t =>
                    {
                        // The totals are printed from the DTO as they are; nothing here
                        // recalculates them from the lines.
                        t.Item().Text($"Ara toplam: {order.Subtotal:N2}");
                        t.Item().Text($"İskonto: {order.DiscountAmount:N2}");
                        t.Item().Text($"KDV: {order.TaxAmount:N2}");
                        t.Item().Text($"Genel toplam: {order.TotalAmount:N2} {order.CurrencyCode}").Bold();
                    });

                    if (!string.IsNullOrEmpty(order.Notes))
                        col.Item().PaddingTop(8).Text($"Not: {order.Notes}");
                });

                // Shows "current / total" page numbers on every page.
                page.Footer().AlignCenter().Text(t =>
                {
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        }).GeneratePdf(filePath);
    }
}
