/*
 * Lets Enter move focus forward and Shift+Enter move it back through form controls linked by the
 * attached Next property. Setting Next, IsChainEnd or AdvanceOnSelect on an element hooks a single
 * KeyDown handler and records the element in a static weak-reference registry. OnKeyDown chooses
 * per control type whether Enter is left to the control or triggers MoveNext or MovePrev. MoveNext
 * follows Next links and raises the bubbling ChainCompleted event when none is left. MovePrev has
 * no backward link, so it searches the registry for the element whose Next is the current one.
 * FocusElement defers the actual focus change to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CYRIVIA.Desktop.Helpers
{
    /// <summary>
    /// Enter tuşu ile form elemanları arasında ileri, Shift+Enter ile geri gezdiren davranış.
    /// Her eleman kendi sonrakini <c>Next</c> ile belirtir; önceki eleman kayıtlı üyeler
    /// arasından bulunur.
    /// </summary>
    public static class FocusChainBehavior
    {
        /// <summary>Sonraki odaklanılacak öğe.</summary>
        public static readonly DependencyProperty NextProperty =
            DependencyProperty.RegisterAttached(
                "Next",
                typeof(UIElement),
                typeof(FocusChainBehavior),
                new PropertyMetadata(null, OnChainMembershipChanged));

        /// <summary>Öğeyi zincirin son elemanı olarak işaretler.</summary>
        public static readonly DependencyProperty IsChainEndProperty =
            DependencyProperty.RegisterAttached(
                "IsChainEnd",
                typeof(bool),
                typeof(FocusChainBehavior),
                new PropertyMetadata(false, OnChainMembershipChanged));

        /// <summary>
        /// Aranabilir ComboBox Enter'ı kendisi işlemiş olsa da, seçim varsa ve yazılan metin
        /// seçime karşılık geliyorsa ileri geçer.
        /// </summary>
        public static readonly DependencyProperty AdvanceOnSelectProperty =
            DependencyProperty.RegisterAttached(
                "AdvanceOnSelect",
                typeof(bool),
                typeof(FocusChainBehavior),
                new PropertyMetadata(false, OnChainMembershipChanged));

        /// <summary>True ise aranabilir ComboBox'ta Enter ile ileri geçilmez.</summary>
        public static readonly DependencyProperty HoldProperty =
            DependencyProperty.RegisterAttached(
                "Hold",
                typeof(bool),
                typeof(FocusChainBehavior),
                new PropertyMetadata(false));

        /// <summary>
        /// Sonraki öğe kalmadığında Enter'a basılınca yükseltilir.
        /// </summary>
        public static readonly RoutedEvent ChainCompletedEvent =
            EventManager.RegisterRoutedEvent(
                "ChainCompleted",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(FocusChainBehavior));

        /// <summary>
        /// Lets XAML subscribe to ChainCompleted as an attached event; a target that is not a
        /// UIElement is ignored.
        /// </summary>
        public static void AddChainCompletedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            (d as UIElement)?.AddHandler(ChainCompletedEvent, handler);
        }

        public static void RemoveChainCompletedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            (d as UIElement)?.RemoveHandler(ChainCompletedEvent, handler);
        }

        /// <summary>
        /// Next is typed as UIElement, but MoveNext only follows values that are FrameworkElement.
        /// </summary>
        public static UIElement GetNext(DependencyObject obj) => (UIElement)obj.GetValue(NextProperty);
        public static void SetNext(DependencyObject obj, UIElement value) => obj.SetValue(NextProperty, value);

        public static bool GetIsChainEnd(DependencyObject obj) => (bool)obj.GetValue(IsChainEndProperty);
        public static void SetIsChainEnd(DependencyObject obj, bool value) => obj.SetValue(IsChainEndProperty, value);

        public static bool GetAdvanceOnSelect(DependencyObject obj) => (bool)obj.GetValue(AdvanceOnSelectProperty);
        public static void SetAdvanceOnSelect(DependencyObject obj, bool value) => obj.SetValue(AdvanceOnSelectProperty, value);

        public static bool GetHold(DependencyObject obj) => (bool)obj.GetValue(HoldProperty);
        public static void SetHold(DependencyObject obj, bool value) => obj.SetValue(HoldProperty, value);

        /// <summary>
        /// Zincir üyesi olan öğeye bir kez KeyDown dinleyicisi ekler (işlenmiş olaylar dahil)
        /// ve öğeyi üye kaydına alır.
        /// </summary>
        private static void OnChainMembershipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            // The ListenerAttached flag stops duplicate handlers and duplicate registry entries
            // when several chain properties are set on one element or changed repeatedly.
            if ((bool)fe.GetValue(ListenerAttachedProperty)) return;

            // handledEventsToo: true makes Enter arrive even after a control such as a searchable
            // ComboBox has already handled it; each branch of OnKeyDown then decides whether to
            // respect e.Handled.
            fe.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), handledEventsToo: true);
            fe.SetValue(ListenerAttachedProperty, true);
            // A weak reference keeps the registry from holding elements alive after their form is
            // gone; dead entries are removed lazily in FindPrev.
            _members.Add(new WeakReference<FrameworkElement>(fe));
        }

        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (sender is not FrameworkElement fe) return;
            // The modifier state is read when the key arrives, so Shift+Enter moves backward in
            // every branch that supports it.
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            // ==== TARİH ====
            if (fe is DatePicker dp)
            {
                // When quick date input is enabled on this picker, Enter is left entirely to that
                // behavior and is not marked handled.
                if (DatePickerQuickInputBehavior.GetEnabled(dp)) return;
                // Returning without setting Handled lets the open calendar use Enter.
                if (dp.IsDropDownOpen) return; // takvim açıksa Enter takvime kalır
                // Marked handled so the key stops bubbling to ancestors once it has moved focus.
                e.Handled = true;
                if (shift)
                {
                    MovePrev(dp);
                    return;
                }
                MoveNext(dp);
                return;
            }

            // ==== COMBOBOX ====
            if (fe is ComboBox combo)
            {
                // A ComboBox counts as searchable only when SearchableComboBehavior has non-blank
                // search paths on it.
                var searchable = !string.IsNullOrWhiteSpace(SearchableComboBehavior.GetSearchPaths(combo));

                // GERİ: açık liste kapatılır, önceki alana geçilir.
                if (shift)
                {
                    // The list is closed before moving back so it does not stay open over the
                    // previous field.
                    if (combo.IsDropDownOpen) combo.IsDropDownOpen = false;
                    e.Handled = true;
                    MovePrev(combo);
                    return;
                }

                // Aranabilir ComboBox: yazılan metin seçili öğenin metnine eşitse (ya da boşsa) ileri geçilir.
                if (searchable)
                {
                    // Handled here means another handler has already taken the Enter, for example
                    // to commit a search result. Focus then moves on only when AdvanceOnSelect is
                    // set, an item is selected and the typed text matches it.
                    if (e.Handled)
                    {
                        if (GetAdvanceOnSelect(combo)
                            && combo.SelectedItem != null
                            && IsComboTextResolved(combo))
                        {
                            MoveNext(combo);
                        }
                        return;
                    }
                    // With the list open, Enter belongs to choosing an item and is not touched.
                    if (combo.IsDropDownOpen) return;
                    // The template's inner text box holds what the user typed; combo.Text is the
                    // fallback when the template or part is missing.
                    var typedText = (combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox)?.Text
                                    ?? combo.Text;
                    // Ordinal and case-sensitive: with "Ankara" selected, typing "Ank" or "ankara"
                    // keeps focus here and leaves Enter unhandled, while blank text or exactly
                    // "Ankara" moves on.
                    if (!string.IsNullOrWhiteSpace(typedText)
                        && !string.Equals(typedText, SelectedDisplayText(combo), StringComparison.Ordinal))
                    {
                        return; // yazılan metin henüz bir seçime karşılık gelmiyor
                    }
                    // Hold is checked only after the text check, and it also leaves Enter
                    // unhandled.
                    if (GetHold(combo)) return;
                    e.Handled = true;
                    MoveNext(combo);
                    return;
                }
                // A plain ComboBox moves forward on Enter only while its list is closed.
                if (combo.IsDropDownOpen) return;
                e.Handled = true;
                MoveNext(combo);
                return;
            }

            // ==== TEXTBOX ====
            if (fe is TextBox txt)
            {
                // Enter başka bir işleyici tarafından tüketildiyse dokunma.
                if (e.Handled) return;

                // Geçmeden önce metin bağlı kaynağa yazılır.
                txt.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                // The source update above runs before this, so the bound value is written even
                // though the focus change happens later on the dispatcher.
                e.Handled = true;
                if (shift)
                {
                    MovePrev(txt);
                    return;
                }
                MoveNext(txt);
                return;
            }

            // ==== DİĞER (Button, CheckBox...) ====
            if (e.Handled) return;
            // Any other member (button, check box and so on) moves only if no handler has taken
            // the Enter yet.
            e.Handled = true;
            if (shift) MovePrev(fe); else MoveNext(fe);
        }

        /// <summary>
        /// Next zincirinde görünür ve etkin ilk öğeye odaklanır; sonraki öğe yoksa
        /// ChainCompleted olayını yükseltir.
        /// </summary>
        public static void MoveNext(FrameworkElement current)
        {
            // A Next that is not a FrameworkElement is treated as absent, so ChainCompleted is
            // raised.
            var target = GetNext(current) as FrameworkElement;

            // Görünmeyen veya devre dışı öğeler atlanır.
            var guard = 0;
            // The guard caps skipping at 20 hops so a loop of hidden or disabled elements cannot
            // spin forever. After 20 skips the loop stops and the element reached is focused even
            // if it is still hidden or disabled.
            while (target != null
                   && (!target.IsVisible || !target.IsEnabled)
                   && guard++ < 20)
            {
                target = GetNext(target) as FrameworkElement;
            }

            if (target != null)
            {
                FocusElement(target);
                return;
            }

            // The event is raised on the current element and bubbles, so an ancestor subscribed
            // through AddChainCompletedHandler receives it with current as the source.
            current.RaiseEvent(new RoutedEventArgs(ChainCompletedEvent, current));
        }

        public static void MovePrev(FrameworkElement current)
        {
            // MovePrev never raises ChainCompleted: with no registered predecessor, nothing
            // happens.
            var prev = FindPrev(current);

            var guard = 0;
            // The same 20-hop cap applies here. Each hop is a new scan of the whole registry.
            while (prev != null && (!prev.IsVisible || !prev.IsEnabled) && guard++ < 20)
            {
                prev = FindPrev(prev);
            }

            if (prev != null) FocusElement(prev);
        }

        /// <summary>Kayıtlı üyeler arasında Next'i verilen öğe olanı bulur; ölü kayıtları temizler.</summary>
        private static FrameworkElement? FindPrev(FrameworkElement current)
        {
            // The scan runs backwards so RemoveAt does not shift entries still to be visited. As a
            // result, when several members point to the same element, the one registered last is
            // chosen.
            for (var i = _members.Count - 1; i >= 0; i--)
            {
                if (!_members[i].TryGetTarget(out var el))
                {
                    _members.RemoveAt(i);
                    continue;
                }
                // An element whose Next is itself is never taken as its own predecessor.
                if (!ReferenceEquals(el, current) && ReferenceEquals(GetNext(el), current))
                {
                    return el;
                }
            }
            return null;
        }

        /// <summary>
        /// Düzenlenebilir ComboBox'ta yazılan metin boşsa ya da seçili öğenin metnine eşitse
        /// metin çözülmüş sayılır. Düzenlenemeyen ComboBox her zaman çözülmüştür.
        /// </summary>
        public static bool IsComboTextResolved(ComboBox combo)
        {
            if (!combo.IsEditable) return true;
            // ApplyTemplate makes sure PART_EditableTextBox exists even if the ComboBox has not
            // been rendered yet.
            combo.ApplyTemplate();
            var pt = (combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox)?.Text ?? combo.Text;
            // With no selection, SelectedDisplayText is null, so any non-blank text counts as
            // unresolved and only blank text passes.
            return string.IsNullOrWhiteSpace(pt)
                   || string.Equals(pt, SelectedDisplayText(combo), StringComparison.Ordinal);
        }

        /// <summary>SelectedItem'in TextSearch.TextPath (yoksa DisplayMemberPath) karşılığı; yol yoksa ToString().</summary>
        private static string? SelectedDisplayText(ComboBox combo)
        {
            if (combo.SelectedItem == null) return null;
            // TextSearch.TextPath takes precedence because it names the text the user types to
            // search.
            var path = TextSearch.GetTextPath(combo);
            if (string.IsNullOrEmpty(path)) path = combo.DisplayMemberPath;
            if (!string.IsNullOrEmpty(path))
            {
                // The path is looked up as a single property name on the item's runtime type; if
                // no property matches, or its value is null, the result is null.
                return combo.SelectedItem.GetType().GetProperty(path)?.GetValue(combo.SelectedItem)?.ToString();
            }
            return combo.SelectedItem.ToString();
        }

        public static void FocusElement(FrameworkElement target)
        {
            if (target == null) return;

            // Background priority runs the focus change after the current key event and pending
            // layout work finish, so the target can take focus after it has just become visible or
            // enabled, and the Enter's own processing does not override it.
            target.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (target is ComboBox comboBox)
                    {
                        comboBox.Focus();
                        // In an editable ComboBox the inner text box gets focus and its text is
                        // selected, so typing replaces the old value.
                        if (comboBox.IsEditable)
                        {
                            comboBox.ApplyTemplate();
                            if (comboBox.Template?.FindName("PART_EditableTextBox", comboBox) is TextBox inner)
                            {
                                inner.Focus();
                                inner.SelectAll();
                            }
                        }
                    }
                    else if (target is DatePicker datePicker)
                    {
                        datePicker.Focus();
                        datePicker.ApplyTemplate();
                        // The DatePicker's editable part is a DatePickerTextBox, which is focused
                        // and fully selected in the same way.
                        if (datePicker.Template?.FindName("PART_TextBox", datePicker) is System.Windows.Controls.Primitives.DatePickerTextBox innerDate)
                        {
                            innerDate.Focus();
                            innerDate.SelectAll();
                        }
                    }
                    else if (target is TextBox textBox)
                    {
                        textBox.Focus();
                        textBox.SelectAll();
                    }
                    else
                    {
                        // Controls with no inner text get keyboard focus directly.
                        Keyboard.Focus(target);
                    }
                }
                catch
                {
                    // Odak saptama sessiz olsun, form çöktürmesin.
                }
            }), DispatcherPriority.Background);
        }

        // ==== İÇ ====
        private static readonly DependencyProperty ListenerAttachedProperty =
            DependencyProperty.RegisterAttached("ListenerAttached", typeof(bool), typeof(FocusChainBehavior),
                new PropertyMetadata(false));

        /// <summary>Üye kaydı — zayıf referanslarla tutulur; ölenler temizlenir.</summary>
        private static readonly List<WeakReference<FrameworkElement>> _members = new();
    }
}
