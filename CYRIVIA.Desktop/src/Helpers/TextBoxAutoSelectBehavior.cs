using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// TextBox'a odak gelince (Tab, fare tıklaması, programatik Focus() dahil)
/// içindeki metin otomatik seçilir — sayısal alanlarda eski değer
/// üzerine yazılır. Mevcut bir seçim varken (kullanıcı fare ile kendi seçimini
/// yapmışsa) dokunulmaz.
/// </summary>
public static class TextBoxAutoSelectBehavior
{
    public static readonly DependencyProperty SelectAllOnFocusProperty =
        DependencyProperty.RegisterAttached(
            "SelectAllOnFocus",
            typeof(bool),
            typeof(TextBoxAutoSelectBehavior),
            new PropertyMetadata(false, OnSelectAllOnFocusChanged));

    public static bool GetSelectAllOnFocus(DependencyObject obj) => (bool)obj.GetValue(SelectAllOnFocusProperty);
    public static void SetSelectAllOnFocus(DependencyObject obj, bool value) => obj.SetValue(SelectAllOnFocusProperty, value);

    private static void OnSelectAllOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.TextBox box) return;
        // Both handlers are detached before any re-attach, so setting true twice never subscribes
        // twice and setting false leaves nothing attached.
        box.GotKeyboardFocus -= Box_GotKeyboardFocus;
        box.PreviewMouseLeftButtonDown -= Box_PreviewMouseLeftButtonDown;
        if (e.NewValue is bool v && v)
        {
            box.GotKeyboardFocus += Box_GotKeyboardFocus;
            box.PreviewMouseLeftButtonDown += Box_PreviewMouseLeftButtonDown;
        }
    }

    /// <summary>
    /// Klavye odağı gelince ilk fare tıkı bekleniyor olarak işaretlenir ve metin seçilir.
    /// </summary>
    private static void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box) return;
        // Marks the first click after focus so that click keeps the whole-text selection instead
        // of placing the caret.
        box.SetValue(IlkTikBekleniyorProperty, true);
        SelectAllNow(box);
    }

    /// <summary>
    /// Odak geldikten sonraki ilk fare tıkında seçimin korunması için işaret; bu tık
    /// işlendikten sonra sonraki tıklar normal imleç davranışına bırakılır.
    /// </summary>
    private static readonly DependencyProperty IlkTikBekleniyorProperty =
        DependencyProperty.RegisterAttached("IlkTikBekleniyor", typeof(bool), typeof(TextBoxAutoSelectBehavior), new PropertyMetadata(false));

    private static void Box_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box) return;
        // Once the first click after focus has been consumed, later clicks fall through to normal
        // caret placement.
        if (box.IsKeyboardFocusWithin && !(bool)box.GetValue(IlkTikBekleniyorProperty!)) return;

        if (box.IsKeyboardFocusWithin)
            SelectAllNow(box);
        else
            box.Focus(); // OnGotKeyboardFocus seçimi yapar
        // Cleared after Focus(), whose focus handler sets it again, so this click counts as the
        // first one.
        box.SetValue(IlkTikBekleniyorProperty, false);
        // Handling the mouse-down stops the TextBox from moving the caret and collapsing the
        // selection just made.
        e.Handled = true;
    }

    /// <summary>
    /// Metni hemen seçer, ardından Background önceliğinde bir kez daha dener:
    /// TextBox hâlâ odaktaysa, seçim kaybolmuşsa ve metin seçim anındaki
    /// anlık görüntüyle aynıysa SelectAll tekrarlanır; aksi hâlde (odak başka
    /// alana geçtiyse, kullanıcı seçim yaptıysa ya da metin değiştiyse) dokunulmaz.
    /// </summary>
    private static void SelectAllNow(System.Windows.Controls.TextBox box)
    {
        box.SelectAll();
        var snapshot = box.Text;
        // Background priority runs after pending input and layout, so this second SelectAll comes
        // after the mouse-up or template code that may have cleared the first one.
        box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            if (!box.IsKeyboardFocusWithin) return; // Focus bırakıldı / başka alan devraldı
            if (box.SelectionLength > 0) return;    // kullanıcı zaten işine karıştı
            // Changed text means the user has already typed, so re-selecting would overwrite their
            // input.
            if (!string.Equals(box.Text, snapshot, StringComparison.Ordinal)) return;
            box.SelectAll();
        });
    }

    /// <summary>
    /// MahApps.NumericUpDown / benzeri iç yapısı TextBox olan Control'ler için:
    /// attach anında henüz template uygulanmamış olabilir — Loaded'a abone olunur,
    /// orada template'teki "PART_TextBox" (ya da görsel ağacındaki ilk TextBox)
    /// bulunup aynı odak-seçim davranışı bağlanır.
    /// </summary>
    public static readonly DependencyProperty SelectAllOnFocusInnerProperty =
        DependencyProperty.RegisterAttached(
            "SelectAllOnFocusInner",
            typeof(bool),
            typeof(TextBoxAutoSelectBehavior),
            new PropertyMetadata(false, OnSelectAllOnFocusInnerChanged));

    public static bool GetSelectAllOnFocusInner(DependencyObject obj) => (bool)obj.GetValue(SelectAllOnFocusInnerProperty);
    public static void SetSelectAllOnFocusInner(DependencyObject obj, bool value) => obj.SetValue(SelectAllOnFocusInnerProperty, value);

    private static void OnSelectAllOnFocusInnerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a true value does anything; nothing in this path unsubscribes Loaded or the inner
        // handlers.
        if (d is not System.Windows.Controls.Control ctl || e.NewValue is not bool v || !v) return;
        ctl.Loaded += Ctrl_Loaded;
        // A control that is already loaded may not raise Loaded again soon, so binding is
        // attempted right away as well.
        if (ctl.IsLoaded) IcTextBoxaBagla(ctl);
    }

    private static void Ctrl_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Control ctl) IcTextBoxaBagla(ctl);
    }

    private static readonly DependencyProperty IcKancaTakildiProperty =
        DependencyProperty.RegisterAttached("IcKancaTakildi", typeof(bool), typeof(TextBoxAutoSelectBehavior), new PropertyMetadata(false));

    private static void IcTextBoxaBagla(System.Windows.Controls.Control ctrl)
    {
        if ((bool)ctrl.GetValue(IcKancaTakildiProperty)!) return; // zaten bağlandı, idempotent
        // Forces the template to be applied so the named part exists before FindName.
        ctrl.ApplyTemplate();
        var box = ctrl.Template?.FindName("PART_TextBox", ctrl) as System.Windows.Controls.TextBox
                  ?? VisualTreeUtils.FindVisualChild<System.Windows.Controls.TextBox>(ctrl);
        if (box is null) return; // iç TextBox yoksa bağlanacak bir şey yok
        // The flag is set only after a TextBox is found, so a later Loaded can retry a control
        // whose template lacked one. Loaded may fire repeatedly, and the flag keeps this to one
        // subscription.
        ctrl.SetValue(IcKancaTakildiProperty, true);
        box.GotKeyboardFocus += IcBox_GotKeyboardFocus;
        box.PreviewMouseLeftButtonDown += IcBox_PreviewMouseLeftButtonDown;
    }

    private static void IcBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box) return;
        box.SetValue(IlkTikBekleniyorProperty, true);
        SelectAllNow(box);
    }

    private static void IcBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box) return;
        if (box.IsKeyboardFocusWithin && !(bool)box.GetValue(IlkTikBekleniyorProperty!)) return;
        box.SetValue(IlkTikBekleniyorProperty, false);
        // Unlike the plain-TextBox handler, this neither sets Handled nor calls Focus, so the
        // click still reaches the host control.
        SelectAllNow(box);
    }
}
