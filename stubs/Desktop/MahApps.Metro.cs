// Stand-in for the MahApps.Metro and MahApps.Metro.IconPacks.Material packages (WPF controls),
// which no package registry serves here. Only the members the program calls: MetroWindow is a plain
// WPF Window, NumericUpDown a text box holding a nullable number, PackIconMaterial a control that
// carries its icon kind and draws nothing. XAML reaches these through clr-namespace, not the
// MahApps xmlns URI.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    /// <summary>A text box holding a nullable number; ValueChanged fires when Value changes.</summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

        private bool _syncing;

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (NumericUpDown)d;
            if (!c._syncing)
            {
                c._syncing = true;
                c.Text = ((double?)e.NewValue)?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
                c._syncing = false;
            }
            c.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_syncing) return;
            _syncing = true;
            Value = double.TryParse(Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var v) ? v : null;
            _syncing = false;
        }
    }

    /// <summary>Attached settings for text boxes and combo boxes.</summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty ClearTextButtonProperty = DependencyProperty.RegisterAttached(
            "ClearTextButton", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false));

        public static bool GetClearTextButton(DependencyObject obj) => (bool)obj.GetValue(ClearTextButtonProperty);
        public static void SetClearTextButton(DependencyObject obj, bool value) => obj.SetValue(ClearTextButtonProperty, value);
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>Result of a message dialog (the namespace the views import); dialogs show through WPF's MessageBox.</summary>
    public enum MessageDialogResult
    {
        Canceled = -1,
        Negative = 0,
        Affirmative = 1,
    }
}

namespace MahApps.Metro.IconPacks
{
    public enum PackIconMaterialKind
    {
        None,
        AccountGroup,
        Barcode,
        Cart,
        CartOutline,
        CurrencyUsd,
        Factory,
        FileDocumentOutline,
        FileEdit,
        FileSign,
        FormatListBulleted,
        Package,
        PackageVariant,
        Receipt,
        ReceiptText,
        Star,
        StarOutline,
        SwapHorizontal,
        TruckCheck,
        TruckDelivery,
        Warehouse,
    }

    /// <summary>An icon control that keeps its Kind and draws nothing.</summary>
    public class PackIconMaterial : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial), new PropertyMetadata(PackIconMaterialKind.None));

        public PackIconMaterialKind Kind
        {
            get => (PackIconMaterialKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
