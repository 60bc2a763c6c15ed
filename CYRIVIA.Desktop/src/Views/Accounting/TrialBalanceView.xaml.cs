/*
 * Code-behind for the trial balance grid. It wires the view model's export request to an Excel
 * export whose names and header are built from the view model's breakdown, range, comparison and
 * search text. The export also passes fixed totals. Row right-click selection, the column chooser
 * and first-load behave as in the sub-ledger view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class TrialBalanceView : UserControl
{
    public TrialBalanceView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is TrialBalanceViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is TrialBalanceViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        // With no view model, breakdown is empty, the subtitle is just "MİZAN · ", and totals are
        // null.
        var vm = DataContext as TrialBalanceViewModel;
        var breakdown = vm?.BreakdownShortName ?? "";
        // Apostrophes and spaces are removed for the names. For example, "Ana Hesap" gives
        // "Mizan_AnaHesap" and "Mizan AnaHesap"; an empty result falls back to plain "Mizan".
        var nameSuffix = breakdown.Replace("'", "").Replace(" ", "");

        // Antet: dönem, kırılım, karşılaştırma ve arama süzgeci bilgisi.
        var subtitle = "MİZAN · " + vm?.RangeText;
        if (!string.IsNullOrWhiteSpace(breakdown))
            subtitle = subtitle + " · Kırılım: " + breakdown;
        // Comparison text is added only when comparison is switched on and the text is non-blank.
        if (vm?.KarsilastirmaAcik == true && !string.IsNullOrWhiteSpace(vm.KarsilastirmaMetni))
            subtitle = subtitle + " · Karşılaştırma: " + vm.KarsilastirmaMetni;
        // Rows may be filtered by search, but the totals below cover all accounts; the warning
        // records this in the header.
        if (!string.IsNullOrWhiteSpace(vm?.SearchText))
            subtitle = subtitle + "  ⚠ Satırlar \"" + vm.SearchText + "\" aramasıyla süzülmüştür; TOPLAM tüm hesaplardandır.";

        // Keys are column header captions. Values come from the view model's totals, not from the
        // visible rows, so search filtering does not change them.
        Dictionary<string, object>? totals = vm is null
            ? null
            : new Dictionary<string, object>
            {
                ["DEVİR B."] = vm.TotalOpeningDebit,
                ["DEVİR A."] = vm.TotalOpeningCredit,
                ["DÖNEM B."] = vm.TotalPeriodDebit,
                ["DÖNEM A."] = vm.TotalPeriodCredit,
                ["KAPANIŞ B."] = vm.TotalClosingDebit,
                ["KAPANIŞ A."] = vm.TotalClosingCredit,
                ["BAKİYE"] = vm.TotalBalance,
            };

        DataGridExcelExporter.Export(
            TrialBalanceGrid,
            string.IsNullOrEmpty(nameSuffix) ? "Mizan" : "Mizan_" + nameSuffix,
            string.IsNullOrEmpty(nameSuffix) ? "Mizan" : "Mizan " + nameSuffix,
            subtitle,
            totals);
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
            row.IsSelected = true;
    }

    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement anchor) return;

        // Rebuilt per click so the check marks reflect current visibility; blank-header columns
        // are skipped.
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var column in TrialBalanceGrid.Columns)
        {
            var header = column.Header?.ToString();
            if (string.IsNullOrWhiteSpace(header)) continue;

            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = column,
            };
            item.Click += ColumnMenuItem_Click;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not DataGridColumn column) return;

        // En az bir sütun görünür kalmalı.
        if (!item.IsChecked && TrialBalanceGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
        {
            item.IsChecked = true;
            return;
        }
        column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs the load command only if the view model has not yet initialized its data.
        if (DataContext is TrialBalanceViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }
}
