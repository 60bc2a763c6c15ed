/*
 * Draws a titled box of label and value rows into a QuestPDF container, with a small grey title
 * above a bordered, padded column. Entries with a null or empty value are left out, so only filled
 * fields show.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace CYRIVIA.Reporting.Components;

public sealed class InfoBoxComponent : IComponent
{
    private readonly string _title;
    private readonly Dictionary<string, string> _items;

    public InfoBoxComponent(string title, Dictionary<string, string> items)
    {
        _title = title;
        _items = items;
    }

    public void Compose(IContainer container)
    {
        container.Column(col =>
        {
            col.Item().Text(_title).FontSize(9).Bold().FontColor(Colors.Grey.Medium);
            col.Item().PaddingTop(4).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(8).Column(inner =>
            {
                // Rows follow the dictionary's enumeration order, and an all-empty dictionary
                // still draws an empty bordered box under the title.
                foreach (var item in _items.Where(i => !string.IsNullOrEmpty(i.Value)))
                {
                    inner.Item().Row(row =>
                    {
                        // The fixed 90-unit label column keeps the values aligned across rows,
                        // while each value takes the remaining width.
                        row.ConstantItem(90).Text(item.Key + ":").FontSize(9).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().Text(item.Value).FontSize(9).Bold();
                    });
                }
            });
        });
    }
}
