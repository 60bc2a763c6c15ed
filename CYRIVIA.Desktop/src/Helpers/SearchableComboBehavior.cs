/*
 * Turns a WPF ComboBox into an editable box whose typed text filters the default collection view
 * of its ItemsSource with a contains match over the comma-separated property paths in SearchPaths.
 * Setting SearchPaths makes the combo editable and hooks Loaded. Attach then wires closures onto
 * the template's PART_EditableTextBox once, marks the combo with a private flag and records it in
 * a weak list. Combos on the same ItemsSource share one view and so one filter, which keeps each
 * such combo's selected item visible. A class-wide PreviewKeyDown handler serves arrow keys and
 * popup Enter for attached combos.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Editable ComboBox'a yazı ile arama davranışı verir.
/// WPF'in <see cref="TextSearch"/> eşleştirmesi *başa* göre yapar — bu davranış her zaman *içeriyor* araması yapar.
///
/// Yazıldıkça ortak görünümün filtresi canlı daraltılır; seçili değerler filtrenin dışında kalmaz.
/// Popup kapanınca filtre temizlenir ve imleç yazı alanına geri döner.
///
/// XAML'de:
///   <Style TargetType="ComboBox" BasedOn="{StaticResource MahApps.Styles.ComboBox}">
///       <Setter Property="local:SearchableComboBehavior.SearchPaths" Value="ParentName,Name" />
///   </Style>
/// </summary>
public static class SearchableComboBehavior
{
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// Holds comma-separated paths, each possibly dotted (e.g. "ParentName,Name" or "Parent.Name"),
    /// and is re-read on every keystroke. Null or whitespace only unhooks Loaded; handlers already
    /// installed on an attached combo stay.
    /// </summary>
    public static readonly DependencyProperty SearchPathsProperty =
        DependencyProperty.RegisterAttached(
            "SearchPaths", typeof(string), typeof(SearchableComboBehavior),
            new PropertyMetadata(null, OnSearchPathsChanged));

    /// <summary>
    /// Set as the last step of Attach. It makes Attach run once per combo and tells the class key
    /// handler which combos belong to the behaviour.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached(
            "SearchAttached", typeof(bool), typeof(SearchableComboBehavior),
            new PropertyMetadata(false));

    /// <summary>
    /// A class handler covers every ComboBox in the process, including combos that never attach, so
    /// the handler itself must check AttachedProperty.
    /// </summary>
    static SearchableComboBehavior()
    {
        EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(OnComboKeyClassHandler));
    }

    /// <summary>
    /// Aynı kaynağı paylaşan combo'larda seçilmiş değerler, ortak kaynağın filtresinin dışında kalamaz.
    /// </summary>
    private static readonly List<WeakReference<ComboBox>> _attachedCombos = [];

    /// <summary>
    /// Collects the selected items of all live attached combos bound to the same ItemsSource
    /// instance as current, compared by reference so item Equals overrides play no part. It walks
    /// backwards so that RemoveAt on dead weak references does not shift entries not yet visited.
    /// </summary>
    private static HashSet<object> ProtectedSelections(ComboBox current)
    {
        var protectedItems = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // Both reads and the Add in Attach go through this lock.
        lock (_attachedCombos)
        {
            for (var i = _attachedCombos.Count - 1; i >= 0; i--)
            {
                if (!_attachedCombos[i].TryGetTarget(out var combo))
                {
                    _attachedCombos.RemoveAt(i);
                    continue;
                }
                // A combo on another source has its own view and filter, so its selection does not
                // matter here.
                if (!ReferenceEquals(combo.ItemsSource, current.ItemsSource)) continue;
                if (combo.SelectedItem is not null) protectedItems.Add(combo.SelectedItem);
            }
        }
        // The set absorbs the duplicate when current was already found in the list.
        if (current.SelectedItem is not null) protectedItems.Add(current.SelectedItem);
        return protectedItems;
    }

    /// <summary>
    /// Ok tuşlarını ve popup öğesindeki Enter'ı, davranışın bağlandığı bütün ComboBox'larda
    /// tek yerden (sınıf handler) yönetir.
    /// </summary>
    private static void OnComboKeyClassHandler(object sender, KeyEventArgs ev)
    {
        // Skips keys already consumed and combos without the behaviour.
        if (ev.Handled) return;
        if (sender is not ComboBox combo || !(bool)combo.GetValue(AttachedProperty)) return;

        if (ev.Key == Key.Enter)
        {
            HandleEnterOnPopupItem(combo, ev);
            return;
        }

        // Marking the key handled keeps the ComboBox's own arrow handling from also running.
        if (ev.Key is not (Key.Down or Key.Up)) return;
        // Ctrl/Shift ile ok tuşu metin düzenlemeye bırakılır.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        ev.Handled = true;

        // The first arrow press only opens the popup; moving through items starts with the next
        // press.
        if (!combo.IsDropDownOpen)
        {
            combo.IsDropDownOpen = true;
            return;
        }

        var count = combo.Items.Count;
        if (count == 0) return;

        // Moves clamp rather than wrap: with 5 items and nothing highlighted, Down goes to 0 and
        // Up to 4. From index 4 Down stays at 4, and from 0 Up stays at 0.
        var current = GetHighlightedIndex(combo);
        var target = ev.Key == Key.Down
            ? (current < 0 ? 0 : Math.Min(current + 1, count - 1))
            : (current < 0 ? count - 1 : Math.Max(current - 1, 0));
        FocusItemWhenReady(combo, target);
    }

    /// <summary>
    /// Popup açıkken klavye odağındaki öğede basılan Enter, o öğeyi seçer.
    /// </summary>
    private static void HandleEnterOnPopupItem(ComboBox combo, KeyEventArgs ev)
    {
        // Only an Enter raised from a ComboBoxItem qualifies. Enter typed in the text box has the
        // text box as its source and is left to the text box handler.
        if (!combo.IsDropDownOpen) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        if (ev.OriginalSource is not ComboBoxItem) return;

        var item = combo.ItemContainerGenerator.ItemFromContainer(ev.OriginalSource as DependencyObject);
        // ItemFromContainer gives UnsetValue for an element the generator does not own.
        if (item is null || ReferenceEquals(item, DependencyProperty.UnsetValue)) return;

        // Handled only when the selection actually changed. Enter on the already selected item
        // just closes the popup and lets the key travel on.
        if (CommitSelection(combo, item)) ev.Handled = true;
    }

    /// <summary>Seçimi uygular, popup'ı kapatır. True dönerse seçim değişti demektir.</summary>
    private static bool CommitSelection(ComboBox combo, object pick)
    {
        // Uses reference comparison, so an item that is equal but is a different instance still
        // counts as a new pick.
        if (!ReferenceEquals(pick, combo.SelectedItem))
        {
            combo.SelectedItem = pick;
            combo.IsDropDownOpen = false;
            return true;
        }
        if (combo.IsDropDownOpen) combo.IsDropDownOpen = false;
        return false;
    }

    /// <summary>
    /// Popup listesi açılırken container'lar geç yaratılıyor olabilir — gerekirse üretim bitince bir kez daha dene.
    /// </summary>
    private static void FocusItemWhenReady(ComboBox combo, int index)
    {
        // Tries at once, then once more at Loaded priority, then once when the generator settles.
        // Each later try is dropped if the popup has closed meanwhile.
        if (TryFocusItem(combo, index)) return;

        combo.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!combo.IsDropDownOpen) return;
            if (TryFocusItem(combo, index)) return;

            var gen = combo.ItemContainerGenerator;
            // In these states no further generation will happen, so a status subscription would
            // never fire usefully.
            if (gen.Status is GeneratorStatus.ContainersGenerated or GeneratorStatus.Error) return;

            EventHandler? once = null;
            once = (_, _) =>
            {
                // Ignores interim GeneratingContainers notices and unsubscribes on the first
                // settled status, so it acts at most once.
                if (gen.Status == GeneratorStatus.GeneratingContainers) return;
                gen.StatusChanged -= once;
                if (gen.Status == GeneratorStatus.ContainersGenerated && combo.IsDropDownOpen)
                    TryFocusItem(combo, index);
            };
            gen.StatusChanged += once;
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static bool TryFocusItem(ComboBox combo, int index)
    {
        var count = combo.Items.Count;
        // An empty list counts as success so that callers stop retrying.
        if (count == 0) return true;
        // Clamps the index, e.g. 7 with 3 items becomes 2.
        index = Math.Min(Math.Max(index, 0), count - 1);
        // Not a ComboBoxItem when the container is not generated yet, which sends
        // FocusItemWhenReady into its retry path.
        if (combo.ItemContainerGenerator.ContainerFromIndex(index) is not ComboBoxItem item) return false;
        item.BringIntoView();
        // Keyboard focus on the container is what GetHighlightedIndex later reads through
        // IsKeyboardFocused, and what the Enter handler reads through OriginalSource.
        item.Focus();
        return true;
    }

    public static string? GetSearchPaths(DependencyObject obj) => (string?)obj.GetValue(SearchPathsProperty);
    public static void SetSearchPaths(DependencyObject obj, string? value) => obj.SetValue(SearchPathsProperty, value);

    private static void OnSearchPathsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox combo) return;

        if (string.IsNullOrWhiteSpace(e.NewValue as string))
        {
            combo.Loaded -= Combo_Loaded;
            return;
        }

        // StaysOpenOnEdit keeps the popup open while the user types into the text box.
        combo.IsEditable = true;
        // Başa göre eşleştiren yerleşik TextSearch kapatılır; arama bu davranışla yapılır.
        combo.IsTextSearchEnabled = false;
        combo.StaysOpenOnEdit = true;
        // Loaded fires again whenever the combo re-enters the visual tree. The AttachedProperty
        // guard in Attach stops double wiring.
        combo.Loaded += Combo_Loaded;
        // Loaded zaten atıldıysa yeniden ateşlenmez; yüklenmiş combo'ya davranışı hemen ver.
        if (combo.IsLoaded) Attach(combo);
    }

    private static void Combo_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox combo) Attach(combo);
    }

    /// <summary>
    /// Şablonu henüz kurulmamış (ör. görünmeyen sekmedeki) combo'lar, görünür olduklarında bağlanır.
    /// </summary>
    private static void Combo_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Reacts only to becoming visible and unsubscribes first, so each failed Attach retries
        // once. The deferral lets layout apply the template before Attach looks for the part.
        if (sender is not ComboBox combo || e.NewValue is not true) return;
        combo.IsVisibleChanged -= Combo_IsVisibleChanged;
        combo.Dispatcher.BeginInvoke(() => Attach(combo), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static void Attach(ComboBox combo)
    {
        // Once per combo.
        if ((bool)combo.GetValue(AttachedProperty)) return;

        // Forces template instantiation so that FindName can locate the text box part.
        combo.ApplyTemplate();

        // Editable ComboBox şablonundaki yazı alanı "PART_EditableTextBox"; henüz yoksa görünür olunca tekrar denenir.
        var txtBox = combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox;
        if (txtBox is null)
        {
            combo.IsVisibleChanged -= Combo_IsVisibleChanged;
            // Removing before adding keeps a single subscription when Attach fails repeatedly.
            combo.IsVisibleChanged += Combo_IsVisibleChanged;
            return;
        }

        // pendingUserText and pendingUserCaret hold the user's last typed text while focused, so
        // it can be written back if the ComboBox overwrites it with the selection's text.
        // restoringUserText blocks the re-entrant TextChanged that the write-back causes.
        string? pendingUserText = null;
        var pendingUserCaret = 0;
        var restoringUserText = false;

        // A real selection change or focus leaving the combo drops the pending text, so the
        // selection's text is then kept rather than undone.
        combo.SelectionChanged += (_, _) => pendingUserText = null;
        combo.IsKeyboardFocusWithinChanged += (_, e) =>
        {
            if (e.NewValue is bool focused && !focused) pendingUserText = null;
        };

        // Seçili değerin metni duruyorken yazılan ilk karakter bu metnin yerine geçer; popup açılır.
        txtBox.PreviewTextInput += (_, _) =>
        {
            // Fires when the box shows exactly the selection's text but not all of it is selected.
            // Selecting all makes the incoming character replace that text instead of being
            // inserted into it.
            if (combo.SelectedItem is not null
                && txtBox.SelectionLength != txtBox.Text.Length
                && string.Equals(txtBox.Text, SelectedDisplayText(combo), StringComparison.Ordinal))
            {
                txtBox.SelectAll();
            }
            if (!combo.IsDropDownOpen) combo.IsDropDownOpen = true;
        };

        // Yazılan metne göre filtre kurulur. ComboBox metni seçili değerin metniyle değiştirirse
        // kullanıcının yazdığı metin ve imleç konumu geri yüklenir.
        txtBox.TextChanged += (_, _) =>
        {
            if (restoringUserText) return;

            var text = txtBox.Text;
            // This view is shared by every control bound to the same collection, so the filter
            // affects them all.
            var view = combo.ItemsSource is not null ? CollectionViewSource.GetDefaultView(combo.ItemsSource) : null;
            if (view is null) return;

            // Text equal to the selection's display text is treated as written by the ComboBox,
            // not the user, so the filter is left as it is.
            if (combo.SelectedItem is not null && string.Equals(text, SelectedDisplayText(combo), StringComparison.Ordinal))
            {
                // Restores only while focused and only if the user's text differs. For example,
                // the user types "ab", the ComboBox swaps in the selection's "Abc", and this puts
                // "ab" back with the caret at 2.
                if (pendingUserText is not null
                    && txtBox.IsKeyboardFocusWithin
                    && !string.Equals(pendingUserText, text, StringComparison.Ordinal))
                {
                    restoringUserText = true;
                    try
                    {
                        txtBox.Text = pendingUserText;
                        txtBox.SelectionLength = 0;
                        txtBox.CaretIndex = Math.Min(pendingUserCaret, txtBox.Text.Length);
                    }
                    finally { restoringUserText = false; }

                    // The deferred pass at Input priority clears any text selection that appears
                    // after this handler returns, then puts the caret back.
                    var restoredCaret = Math.Min(pendingUserCaret, txtBox.Text.Length);
                    combo.Dispatcher.BeginInvoke(() =>
                    {
                        if (txtBox.SelectionLength > 0)
                        {
                            txtBox.SelectionLength = 0;
                            txtBox.CaretIndex = Math.Min(restoredCaret, txtBox.Text.Length);
                        }
                    }, System.Windows.Threading.DispatcherPriority.Input);
                }
                return;
            }

            // Only edits made while focused are remembered as the user's text.
            if (txtBox.IsKeyboardFocusWithin)
            {
                pendingUserText = text;
                pendingUserCaret = txtBox.CaretIndex;
            }

            var caret = txtBox.CaretIndex; // TextBox yenilenince imleç başa kaçıyordu.

            // Blank text removes the filter, so all items show.
            if (string.IsNullOrWhiteSpace(text))
            {
                view.Filter = null;
            }
            else
            {
                var paths = (GetSearchPaths(combo) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Tokens with no letter or digit are dropped: "Ab - c" normalises to "ab - c" and
                // yields tokens "ab" and "c".
                var tokens = Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                            .Where(t => t.Any(char.IsLetterOrDigit)).ToArray();
                // Yeni arama yazılırken seçili değerler listeden düşmez.
                var protectedItems = ProtectedSelections(combo);
                // protectedItems is captured once per keystroke, so a selection made later in
                // another combo is protected only from the next text change on.
                view.Filter = item => protectedItems.Contains(item) || Matches(item, paths, tokens);
                if (!combo.IsDropDownOpen) combo.IsDropDownOpen = true;
            }

            // Filtre uygulandıktan sonra otomatik seçilen metin kaldırılır, imleç yerinde tutulur.
            combo.Dispatcher.BeginInvoke(() =>
            {
                // Runs after the ComboBox's own handling. The caret is saved back into
                // pendingUserCaret only while the text is still the user's.
                if (txtBox.SelectionLength > 0 && txtBox.Text.Length > 0)
                {
                    txtBox.SelectionLength = 0;
                    txtBox.CaretIndex = Math.Min(caret, txtBox.Text.Length);
                }
                if (pendingUserText is not null
                    && string.Equals(txtBox.Text, pendingUserText, StringComparison.Ordinal))
                {
                    pendingUserCaret = txtBox.CaretIndex;
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        };

        // Backspace seçili değerin metnini tamamen silip aramayı yeniden başlatır; Delete temizle düğmesini tetikler.
        // Enter/Tab vurgulu öğeyi ya da yazılan metne tek eşleşen öğeyi seçer.
        txtBox.AddHandler(global::System.Windows.Input.Keyboard.PreviewKeyDownEvent, new KeyEventHandler((_, ev) =>
        {
            if (ev.Key is Key.Back or Key.Delete)
            {
                if (ev.Handled) return;
                if (Keyboard.Modifiers != ModifierKeys.None) return;
                if (ev.Key == Key.Delete)
                {
                    // Delete is taken over only when the clear-text button is enabled; otherwise
                    // it edits text as usual.
                    if (!TextBoxHelper.GetClearTextButton(combo)) return;
                    ev.Handled = true;
                    if (combo.IsDropDownOpen) combo.IsDropDownOpen = false;
                    TriggerClearTextButton(combo);
                    return;
                }
                // Backspace on the untouched selection text clears it all instead of one
                // character. Text the user has edited falls through to normal Backspace.
                if (combo.SelectedItem is null
                    || !string.Equals(txtBox.Text, SelectedDisplayText(combo), StringComparison.Ordinal)) return;
                ev.Handled = true;
                txtBox.Text = string.Empty;
                txtBox.CaretIndex = 0;
                if (!combo.IsDropDownOpen) combo.IsDropDownOpen = true;
                return;
            }
            if (ev.Key is not (Key.Enter or Key.Tab)) return;
            // Shift ile basılan Enter/Tab seçim yapmaz.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            // A handled Tab is left alone. A handled Enter still gets here because of
            // handledEventsToo, and it then tries the highlighted item or a sole match.
            if (ev.Handled && ev.Key == Key.Tab) return;

            var popupWasOpen = combo.IsDropDownOpen;
            var text = txtBox.Text;
            // Yazı alanında seçili değerin metni duruyorsa metinle eşleştirme yapılmaz.
            var textIsAmbiguous = combo.SelectedItem is not null
                && string.Equals(text, SelectedDisplayText(combo), StringComparison.Ordinal);
            var canTypeMatch = !textIsAmbiguous && !string.IsNullOrWhiteSpace(text);
            // The highlighted item wins when the popup was open or Enter was already handled.
            object? sole = popupWasOpen || ev.Handled ? GetHighlightedItem(combo) : null;
            // With the popup closed, the key unhandled and the box showing the selection's text,
            // nothing is picked.
            if (sole is null && (canTypeMatch || popupWasOpen || ev.Handled))
            {
                var paths = (GetSearchPaths(combo) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
                var tokens = Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                            .Where(t => t.Any(char.IsLetterOrDigit)).ToArray();
                var all = combo.ItemsSource is IEnumerable src ? src.Cast<object>().ToList() : combo.Items.Cast<object>().ToList();
                // Without usable text every item counts as matched.
                var matched = canTypeMatch ? all.Where(o => Matches(o, paths, tokens)).ToList() : all;
                // Seçili değer dışında tek aday varsa o, yoksa tek eşleşme seçilir.
                var candidates = matched.Where(o => !ReferenceEquals(o, combo.SelectedItem)).Take(2).ToList();
                // For example, matches [A (selected), B] give candidates [B], so B is picked.
                // Matches [A (selected)] give no candidates but one match, so A is picked, and
                // CommitSelection only closes the popup. With three matches nothing is picked.
                sole = candidates.Count == 1 ? candidates[0] : matched.Count == 1 ? matched[0] : null;
            }
            if (sole is not null)
            {
                // The key is consumed only when the selection changed, so an unchanged Tab still
                // moves focus.
                if (CommitSelection(combo, sole)) ev.Handled = true;
            }
        }), handledEventsToo: true);

        // Açılırken yazı boşsa ya da seçili değerin metniyse filtre kaldırılır.
        combo.DropDownOpened += (_, _) =>
        {
            if (combo.ItemsSource is null) return;
            var view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
            if (view is null) return;
            var text = txtBox.Text;
            if (string.IsNullOrWhiteSpace(text) || (combo.SelectedItem is not null && string.Equals(text, SelectedDisplayText(combo), StringComparison.Ordinal)))
                view.Filter = null;
        };

        // Odak popup öğesindeyken yazılan karakter yazı alanına aktarılır.
        combo.PreviewTextInput += (_, ev) =>
        {
            // While focus is on a popup item, typed characters are appended to the end of the
            // text. This raises TextChanged and re-filters.
            if (txtBox.IsKeyboardFocusWithin || !combo.IsDropDownOpen) return;
            // Control characters such as backspace arriving as text input are ignored here.
            if (string.IsNullOrEmpty(ev.Text) || ev.Text.All(char.IsControl)) return;
            txtBox.Focus();
            var caret = txtBox.Text.Length;
            txtBox.Text = txtBox.Text.Insert(caret, ev.Text);
            txtBox.CaretIndex = caret + ev.Text.Length;
            ev.Handled = true;
        };

        combo.PreviewKeyDown += (_, ev) =>
        {
            // Backspace while a popup item has focus removes the last character of the text; on
            // empty text it only moves focus.
            if (ev.Key != Key.Back) return;
            if (txtBox.IsKeyboardFocusWithin || !combo.IsDropDownOpen) return;
            txtBox.Focus();
            if (txtBox.Text.Length > 0)
            {
                txtBox.Text = txtBox.Text[..^1];
                txtBox.CaretIndex = txtBox.Text.Length;
            }
            ev.Handled = true;
        };

        combo.DropDownClosed += (_, _) =>
        {
            // Closing drops the pending text and the shared filter for every combo on this source.
            pendingUserText = null;
            if (combo.ItemsSource is not null)
            {
                var view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
                if (view is not null) view.Filter = null;
            }
            // Returns focus to the text box only if focus was still inside the combo, i.e. on a
            // popup item.
            if (combo.IsKeyboardFocusWithin && !txtBox.IsKeyboardFocusWithin)
            {
                txtBox.Focus();
                txtBox.CaretIndex = txtBox.Text.Length;
            }
        };

        // Weak references let discarded combos be collected; dead entries are pruned in
        // ProtectedSelections.
        lock (_attachedCombos) _attachedCombos.Add(new WeakReference<ComboBox>(combo));
        combo.SetValue(AttachedProperty, true);
    }

    /// <summary>Her arama parçası, verilen özelliklerden en az birinin normalize edilmiş değerinde geçmelidir.</summary>
    private static bool Matches(object item, string[] paths, string[] tokens)
    {
        // With no tokens there is no restriction.
        if (tokens.Length == 0) return true;
        // Each path value is normalised once per item rather than once per token. E.g. tokens
        // ["ocag"] against Name "Çay Ocağı" give "cay ocagi", which contains the token.
        var vals = new string[paths.Length];
        for (var i = 0; i < paths.Length; i++)
            vals[i] = Normalize(GetPathValue(item, paths[i].Trim()));

        foreach (var token in tokens)
        {
            var found = false;
            foreach (var v in vals)
                if (v.Length > 0 && v.Contains(token)) { found = true; break; }
            if (!found) return false;
        }
        return true;
    }

    /// <summary>Metni küçük harfe çevirir, aksanları atar ve Türkçe harfleri Latin karşılıklarına indirger.</summary>
    private static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new System.Text.StringBuilder(s.Length);
        // FormD splits accented letters into a base letter plus combining marks, and the marks are
        // dropped, so 'Ç' becomes 'c' and 'ğ' becomes 'g'. Dotless 'ı' has no decomposition, which
        // is why the switch maps it.
        foreach (var ch in s.Normalize(System.Text.NormalizationForm.FormD))
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            var lower = char.ToLowerInvariant(ch);
            lower = lower switch { 'İ' => 'i', 'ı' => 'i', 'ğ' => 'g', 'ş' => 's', _ => lower };
            sb.Append(lower);
        }
        return sb.ToString();
    }

    private static object? GetHighlightedItem(ComboBox combo)
    {
        var index = GetHighlightedIndex(combo);
        // combo.Items follows the filtered view, so the index addresses the visible list.
        return index < 0 ? null : combo.Items[index];
    }

    /// <summary>Vurgulu ya da klavye odağındaki ilk öğenin sırasını döner; yoksa -1.</summary>
    private static int GetHighlightedIndex(ComboBox combo)
    {
        // Containers that are not generated are skipped, so an item without a container is never
        // reported.
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.ItemContainerGenerator.ContainerFromIndex(i) is not ComboBoxItem c) continue;
            if (c.IsHighlighted || c.IsKeyboardFocused) return i;
        }
        return -1;
    }

    private static void TriggerClearTextButton(ComboBox combo)
    {
        // Raising ClickEvent runs whatever the clear button does. If a selection survives, the
        // reset below is applied directly.
        if (combo.Template?.FindName("PART_ClearText", combo) is Button btn)
        {
            btn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (combo.SelectedItem is null) return;
        }

        // Düğme seçimi temizlemediyse metin ve seçim doğrudan sıfırlanıp bağlamaya yazılır.
        combo.SetCurrentValue(ComboBox.TextProperty, string.Empty);
        // SetCurrentValue leaves any binding in place, and UpdateSource writes the cleared value
        // back through it.
        combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
        combo.SetCurrentValue(Selector.SelectedItemProperty, null);
        combo.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
    }

    private static string? SelectedDisplayText(ComboBox combo)
    {
        // Returns null without a selection, and null never equals the text box's string under the
        // Ordinal comparisons.
        if (combo.SelectedItem is null) return null;
        var path = TextSearch.GetTextPath(combo);
        if (string.IsNullOrEmpty(path)) path = combo.DisplayMemberPath;
        // TextSearch.TextPath, or DisplayMemberPath without it, is used so this text matches what
        // the ComboBox writes into the text box for the selection.
        return !string.IsNullOrEmpty(path) ? GetPathValue(combo.SelectedItem, path) : combo.SelectedItem.ToString();
    }

    /// <summary>
    /// Walks a dotted path through public properties by reflection. A missing property or a null
    /// step yields null, which Normalize turns into "". For example, "Parent.Name" on an item whose
    /// Parent is null returns null.
    /// </summary>
    internal static string? GetPathValue(object item, string path)
    {
        object? current = item;
        foreach (var part in path.Split('.'))
        {
            if (current is null) return null;
            current = current.GetType().GetProperty(part)?.GetValue(current);
        }
        return current?.ToString();
    }
}
