/*
 * Code-behind for the main shell window, wiring view events to the MainViewModel held in
 * DataContext. The constructor hooks three things: DataContext changes, so a watched view-model
 * property can expand a sidebar section; a window-wide PreviewMouseDown that closes the menu
 * search popup on outside clicks; and visibility changes, which start a session each time the
 * window appears. A warning is also appended to the title when the configured database is not the
 * expected live one. The remaining handlers relabel the sidebar favourite menu, defer
 * search-result selection until the click is done, and map keys to search navigation.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using MahApps.Metro.IconPacks;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop;

public partial class MainWindow : MetroWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // MainViewModel DataContext'e set edildiğinde PropertyChanged bağla
        DataContextChanged += (_, _) =>
        {
            // Subscribes only when the new context is a MainViewModel; other context values are
            // ignored.
            if (DataContext is MainViewModel vm)
                vm.PropertyChanged += OnMainVmPropertyChanged;
        };
        PreviewMouseDown += MainWindow_PreviewMouseDown;
        // Each login shows this same window again; the session (user, menu rights, favourites,
        // first screen) starts when it appears.
        IsVisibleChanged += async (_, e) =>
        {
            // Only the change to visible starts a session; hiding the window (NewValue false) does
            // nothing.
            if (e.NewValue is true && DataContext is MainViewModel vm)
                await vm.StartSessionAsync();
        };
        // Runs after InitializeComponent, so Title already holds its XAML value, which is extended
        // rather than replaced.
        VeritabaniUyarisiniGoster();
    }

    /// <summary>
    /// Bağlanılan veritabanı canlı veritabanı DEĞİLSE başlık çubuğuna
    /// "CANLI DEĞİL" uyarısı ekler.
    /// </summary>
    private void VeritabaniUyarisiniGoster()
    {
        // Any failure while loading settings is swallowed, and the title stays as it was.
        try
        {
            var db = ConnectionSettingsStore.Yukle()?.Database;
            // With no configured database name, no warning is shown.
            if (string.IsNullOrWhiteSpace(db)) return;
            // Canlı DB beklenen değerse uyarı çıkarma
            if (string.Equals(db, "ornek_firma_db", StringComparison.OrdinalIgnoreCase)) return;
            // Example: a Title of "X" and a database of "test_db" give "X   —   ⚠ CANLI DEĞİL:
            // test_db".
            Title = $"{Title}   —   ⚠ CANLI DEĞİL: {db}";
        }
        catch { }
    }

    /// <summary>
    /// ViewModel'de MenuSectionToExpand değiştiğinde ilgili menü toggle'ını aç
    /// </summary>
    private void OnMainVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.MenuSectionToExpand)) return;
        if (sender is not MainViewModel vm) return;
        // If clearing the property at the end of this method raises PropertyChanged again, this
        // guard ends that second pass.
        if (string.IsNullOrEmpty(vm.MenuSectionToExpand)) return;

        // Bölüm adına göre toggle adını tahmin et
        var sectionMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SİSTEM YÖNETİMİ"] = "toggleSystem",
            ["ANA VERİ"] = "toggleMasterData",
            ["İNSAN KAYNAKLARI"] = "toggleHR",
            ["MÜŞTERİLER"] = "toggleCustomers",
            ["CRM"] = "toggleCRM",
            ["PROJE"] = "toggleProject",
            ["SATICILAR"] = "toggleSuppliers",
            ["STOK YÖNETİMİ"] = "toggleInventory",
            ["SATIN ALMA"] = "togglePurchasing",
            ["SATIŞ"] = "toggleSales",
            ["LOJİSTİK"] = "toggleLogistics",
            ["ÜRETİM"] = "toggleProduction",
            ["KALİTE"] = "toggleQuality",
            ["BAKIM"] = "toggleMaintenance",
            ["FİNANS"] = "toggleFinance",
            ["TAHSİLAT VE ÖDEMELER"] = "togglePayments",
            ["MUHASEBE"] = "toggleAccounting",
            ["DOKÜMAN"] = "toggleDocument",
            ["BİLDİRİMLER"] = "toggleNotification",
            ["RAPORLAR"] = "toggleReports",
            ["ENTEGRASYON"] = "toggleIntegration",
        };

        // The lookup is ordinal, so the section name must match exactly, including the Turkish
        // dotted capitals. An unknown name expands nothing but is still cleared below.
        if (sectionMap.TryGetValue(vm.MenuSectionToExpand, out var toggleName))
        {
            // FindName looks up the x:Name in this window's namescope. Sections are only opened
            // here, never closed.
            if (FindName(toggleName) is ToggleButton tb)
                tb.IsChecked = true;
        }

        // Cleared whether or not a toggle matched, so a later request for the same section is a
        // fresh change.
        vm.MenuSectionToExpand = null; // Reset
    }

    // Logo'ya tıklama — Sidebar toggle
    private void Logo_ToggleSidebar(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.ToggleSidebarCommand.Execute(null);
    }

    // Sağ tık — favori durumuna göre menü maddesi başlığını ve ikonunu güncelle
    private void SidebarItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The sidebar element's Tag carries its menu key.
        if (sender is not FrameworkElement fe || fe.ContextMenu is null) return;
        if (fe.DataContext is FavoriteMenuItem) return; // Favori sekmesindeki mevcut "Favorilerden Kaldır" davranışı korunur
        if (DataContext is not MainViewModel vm) return;

        var menuKey = fe.Tag as string;
        if (menuKey is null || !vm.IsKnownMenuKey(menuKey))
        {
            // Marking the event handled stops the context menu from opening for unknown or missing
            // keys.
            e.Handled = true; // Eşleşmiyorsa eski davranış: sessizce kapat
            return;
        }

        // Only the first menu entry is relabelled, as the add/remove favourite action.
        if (fe.ContextMenu.Items.Count == 0) return;
        if (fe.ContextMenu.Items[0] is not MenuItem item) return;

        var isFav = vm.IsFavorite(menuKey);
        item.Header = isFav ? "Favorilerden Kaldır" : "Favorilere Ekle";
        if (item.Icon is PackIconMaterial pim)
            pim.Kind = isFav ? PackIconMaterialKind.Star : PackIconMaterialKind.StarOutline;
    }

    // Arama sonucuna tıklama
    private void SearchResult_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not ItemsControl itemsControl) return;
        var depObj = e.OriginalSource as DependencyObject;
        if (depObj == null) return;
        // ContainerFromElement walks up from the clicked visual to its ListBoxItem. Clicks outside
        // any item give null and are ignored.
        var listBoxItem = ItemsControl.ContainerFromElement(itemsControl, depObj) as ListBoxItem;
        if (listBoxItem == null) return;
        var item = listBoxItem.DataContext as MenuItemInfo;
        if (item == null) return;

        // Handled is set now, before the deferred selection, so the click stops routing.
        e.Handled = true;

        // Seçim işi mouse event'in TAMAMLANMASINDAN sonra (Input priority)
        // çalışsın ki navigation hedefi temiz olsun.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Runs after the current input processing finishes. The captured vm and item are used.
            vm.SelectMenuItemCommand.Execute(item);
        });
    }

    // Arama alanı dışına tıklayınca popup'ı kapat
    private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Preview routing sees every click in the window before child controls do.
        if (DataContext is not MainViewModel vm || !vm.IsMenuSearchOpen) return;
        // Tıklanan yer arama alanının içindeyse (TextBox / popup) kapatma
        if (MenuSearchHost is not null && MenuSearchHost.IsMouseOver) return;
        // The popup renders in its own visual tree, so the mouse over its content is not reported
        // by MenuSearchHost and has to be checked separately.
        if (MenuSearchPopup?.Child is UIElement popupChild && popupChild.IsMouseOver) return;
        vm.IsMenuSearchOpen = false;
    }

    // Arama alanından focus çıkınca popup'ı kapat
    private void MenuSearch_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Focus moving into the popup content, such as the results list, keeps the popup open.
        if (MenuSearchPopup?.Child is UIElement popupChild && popupChild.IsKeyboardFocusWithin) return;
        vm.IsMenuSearchOpen = false;
    }

    // Arama kutusu: Enter = seçimi onayla, Escape = kapat, ↓/↑ = sonuçlarda gez
    private void MenuSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        switch (e.Key)
        {
            case Key.Escape:
                // Escape clears the text as well and is handled even when the popup is already
                // closed.
                vm.MenuSearchText = string.Empty;
                vm.IsMenuSearchOpen = false;
                e.Handled = true;
                break;
            case Key.Down:
                // When the popup is closed, the key is left unhandled, so the text box keeps its
                // normal Down and Up behaviour.
                if (!vm.IsMenuSearchOpen) return;
                vm.MoveSearchSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                if (!vm.IsMenuSearchOpen) return;
                vm.MoveSearchSelection(-1);
                e.Handled = true;
                break;
            // Enter while the popup is closed falls through unhandled.
            case Key.Enter when vm.IsMenuSearchOpen:
                vm.ConfirmSearchSelection();
                e.Handled = true;
                break;
        }
    }
}
