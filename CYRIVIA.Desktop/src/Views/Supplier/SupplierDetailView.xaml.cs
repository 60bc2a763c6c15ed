using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierDetailView : UserControl
{
    public SupplierDetailView()
    {
        InitializeComponent();
    }

    private void CopyToClipboard_Click(object sender, MouseButtonEventArgs e)
    {
        // Whitespace-only text is ignored. Otherwise the trimmed text goes to the clipboard.
        if (sender is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text))
        {
            Clipboard.SetText(tb.Text.Trim());

            // Tooltip'i ge√ßici olarak "Kopyalandi!" yap
            var originalTooltip = tb.ToolTip;
            tb.ToolTip = "Kopyalandi!";

            // A single-shot timer puts back the tooltip that was saved before the change after 1.5
            // seconds, then stops itself.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            timer.Tick += (s, args) =>
            {
                tb.ToolTip = originalTooltip;
                timer.Stop();
            };
            timer.Start();
        }
    }
}
