/*
 * Lets a DatePicker take quick typed dates once its attached Enabled property is set to true.
 * Enabling hooks the picker's text box once, either on load or at once. Its key handler turns
 * Space into today and, on Enter or Tab, parses the text with TryParseQuick. TryParseQuick tries
 * day offsets, digit runs, separated parts and then Turkish-culture parsing, and TryMakeDate
 * checks each result. Enter then moves focus through FocusChainBehavior, while unparseable text on
 * Enter keeps focus and shows a short-lived error tooltip.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace CYRIVIA.Desktop.Helpers;

public static class DatePickerQuickInputBehavior
{
    /// <summary>
    /// Culture for the last-resort parse, so free-form text is read in the Turkish day-first order.
    /// </summary>
    private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DatePickerQuickInputBehavior),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Per-picker flag set after hooking. Loaded can fire again when a picker re-enters the visual
    /// tree, and without the flag each time would add another key handler.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached("QuickInputAttached", typeof(bool), typeof(DatePickerQuickInputBehavior),
            new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DatePicker dp || e.NewValue is not bool b || !b) return;
        dp.Loaded += Dp_Loaded;
        // A picker that is already loaded will not raise Loaded for this new hookup, so it is
        // attached right away. The flag checked in Attach keeps the two routes from hooking twice.
        if (dp.IsLoaded) Attach(dp);
    }

    private static void Dp_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is DatePicker dp) Attach(dp);
    }

    private static void Attach(DatePicker dp)
    {
        if ((bool)dp.GetValue(AttachedProperty)) return;
        // Forces the template to be applied so PART_TextBox can be found before the first render.
        // A template without that part leaves the picker unhooked.
        dp.ApplyTemplate();
        var tb = dp.Template?.FindName("PART_TextBox", dp) as DatePickerTextBox;
        if (tb == null) return;

        tb.PreviewKeyDown += (_, ev) =>
        {
            // While the calendar popup is open, keys are left to it.
            if (dp.IsDropDownOpen) return;
            if (ev.Key == Key.Space)
            {
                // Space fills in today only when the box is blank or fully selected. A space typed
                // inside partial text, as in "4 8", still reaches the box as a separator.
                if (string.IsNullOrWhiteSpace(tb.Text) || tb.Text.Length > 0 && tb.SelectionLength == tb.Text.Length)
                {
                    dp.SelectedDate = DateTime.Today;
                    tb.SelectAll();
                    ev.Handled = true;
                }
                return;
            }
            if (ev.Key != Key.Enter && ev.Key != Key.Tab) return;

            // Enter moves focus only for pickers that have a next target or a chain-end mark. Tab
            // is never marked handled here, so normal tab navigation goes on after any parsed date
            // is set.
            bool isLast = FocusChainBehavior.GetNext(dp) != null || FocusChainBehavior.GetIsChainEnd(dp);
            // Shift+Enter moves backwards, and it does so even when the text does not parse.
            bool back = ev.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            string text = (tb.Text ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(text))
            {
                if (ev.Key == Key.Enter && isLast) Advance(dp, ev, back);
                return;
            }

            if (TryParseQuick(text, out var date))
            {
                if (dp.SelectedDate != date) dp.SelectedDate = date;
                if (ev.Key == Key.Enter && isLast) Advance(dp, ev, back);
            }
            else if (ev.Key == Key.Enter && isLast)
            {
                if (back) { Advance(dp, ev, back); return; }
                // Marking the key handled keeps focus in the box, with the bad text selected so it
                // can be retyped.
                ev.Handled = true;
                tb.SelectAll();
                ShowErrorTip(tb);
            }
        };

        dp.SetValue(AttachedProperty, true);
    }

    private static void Advance(DatePicker dp, KeyEventArgs ev, bool back)
    {
        ev.Handled = true;
        if (back) FocusChainBehavior.MovePrev(dp);
        else FocusChainBehavior.MoveNext(dp);
    }

    /// <summary>
    /// Formats are tried in order, first a signed day offset: "+7" is a week from today, "-1" is
    /// yesterday. Then comes a run of 1 to 8 digits, then two or three numbers split by dot, slash,
    /// dash or space. Once its first two parts are numbers, the split branch returns its own result
    /// without falling through. A year under 100 gets 2000 added, so "4.8.30" is day 4 of month 8
    /// in 2030.
    /// </summary>
    private static bool TryParseQuick(string text, out DateTime date)
    {
        date = default;
        var today = DateTime.Today;

        if ((text.StartsWith('+') || text.StartsWith('-')) && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int offset))
        {
            date = today.AddDays(offset);
            return true;
        }

        if (text.Length is >= 1 and <= 8 && text.All(char.IsDigit))
            return TryParseDigits(text, out date);

        var parts = text.Split(new[] { '.', '/', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 2 or 3 && int.TryParse(parts[0], out int day) && int.TryParse(parts[1], out int month))
        {
            int yr = today.Year;
            if (parts.Length == 3)
            {
                if (!int.TryParse(parts[2], out yr)) return false;
                if (yr < 100) yr += 2000;
            }
            return TryMakeDate(day, month, yr, out date);
        }

        return DateTime.TryParse(text, Tr, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Splits a digit run by its length into day, month and year, trying a two-digit day first and
    /// a one-digit day second. With no year digits the current year is used, and two-digit years
    /// get 2000 added. For example, "0403" is day 4 of month 3 this year.
    /// </summary>
    private static bool TryParseDigits(string s, out DateTime date)
    {
        date = default;
        var today = DateTime.Today;
        int N(int start, int len) => int.Parse(s.Substring(start, len), CultureInfo.InvariantCulture);

        switch (s.Length)
        {
            case 1:
            case 2: return TryMakeDate(N(0, s.Length), today.Month, today.Year, out date);
            case 3: return TryMakeDate(N(0, 2), N(2, 1), today.Year, out date)
                        || TryMakeDate(N(0, 1), N(1, 2), today.Year, out date);
            // The fallback reads d, m, yy: "1230" fails as day 12 of month 30 and becomes day 1,
            // month 2, year 2030.
            case 4: return TryMakeDate(N(0, 2), N(2, 2), today.Year, out date)
                        || TryMakeDate(N(0, 1), N(1, 1), 2000 + N(2, 2), out date);
            case 5: return TryMakeDate(N(0, 2), N(2, 1), 2000 + N(3, 2), out date)
                        || TryMakeDate(N(0, 1), N(1, 2), 2000 + N(3, 2), out date);
            // "432030" fails as day 43 of month 20, and the fallback reads it as day 4, month 3,
            // year 2030.
            case 6: return TryMakeDate(N(0, 2), N(2, 2), 2000 + N(4, 2), out date)
                        || TryMakeDate(N(0, 1), N(1, 1), N(2, 4), out date);
            case 7: return TryMakeDate(N(0, 2), N(2, 1), N(3, 4), out date)
                        || TryMakeDate(N(0, 1), N(1, 2), N(3, 4), out date);
            // Eight digits are read only as ddMMyyyy.
            case 8: return TryMakeDate(N(0, 2), N(2, 2), N(4, 4), out date);
            default: return false;
        }
    }

    /// <summary>
    /// Checks month and year before calling DaysInMonth, which throws for a month outside 1 to 12.
    /// Years outside 1900 to 2100 are rejected.
    /// </summary>
    private static bool TryMakeDate(int day, int month, int year, out DateTime date)
    {
        date = default;
        if (month is < 1 or > 12) return false;
        if (year is < 1900 or > 2100) return false;
        if (day is < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        date = new DateTime(year, month, day);
        return true;
    }

    /// <summary>
    /// The tooltip is opened directly, not on hover, and a timer closes it after 2.5 seconds, then
    /// stops itself so it fires once. With StaysOpen false, a click elsewhere can close it sooner.
    /// </summary>
    private static void ShowErrorTip(FrameworkElement target)
    {
        try
        {
            var tip = new ToolTip
            {
                Content = "Geçersiz tarih — örn: 4, +7, 4.8, 0403, 432026, 04.08.2026, boşluk=bugün",
                PlacementTarget = target,
                Placement = PlacementMode.Bottom,
                IsOpen = true,
                StaysOpen = false
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            timer.Tick += (_, _) => { tip.IsOpen = false; timer.Stop(); };
            timer.Start();
        }
        catch { }
    }
}
