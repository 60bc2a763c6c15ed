/*
 * Code-behind that keeps the tab control AnaSekmeler and the view model's SelectedTabIndex in step
 * in both directions, and copies a clicked TextBlock's text to the clipboard. On Loaded the view
 * model's index is pushed into the control. After that, user tab changes flow back to the view
 * model. Two flags keep the selection events raised during that push from being written back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer
{
    /// <summary>
    /// Müşteri Detay View
    /// </summary>
    public partial class CustomerDetailView : UserControl
    {
        /// <summary>
        /// True only while Loaded assigns SelectedIndex, so the SelectionChanged that assignment
        /// raises is not echoed into the view model.
        /// </summary>
        private bool _sekmeEsitlemeKapali;
        /// <summary>
        /// Stays false until the first Loaded finishes, then remains true for the rest of the
        /// control's life.
        /// </summary>
        private bool _sekmeEsitlemeHazir = false;

        public CustomerDetailView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _sekmeEsitlemeKapali = true;
                // The bounds check skips invalid indexes: for example, SelectedTabIndex 3 with
                // three tabs (0 to 2) leaves the control's selection as it is.
                if (DataContext is CustomerDetailViewModel vm
                    && vm.SelectedTabIndex >= 0
                    && vm.SelectedTabIndex < AnaSekmeler.Items.Count
                    && AnaSekmeler.SelectedIndex != vm.SelectedTabIndex)
                {
                    AnaSekmeler.SelectedIndex = vm.SelectedTabIndex;
                }
            }
            finally
            {
                // In finally so the guard is lifted even if the assignment throws.
                _sekmeEsitlemeKapali = false;
                // Yükleme sırasındaki sentetik SelectionChanged olaylarının ViewModel'e (ve dolayısıyla Musteri sayfasındaki sol filtre paneline) sızmasını engellemek için hazır durumu yükleme bittikten sonra işaretlenir
                _sekmeEsitlemeHazir = true;
            }
        }

        private void AnaSekmeler_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Yalnızca kullanıcı-kaynaklı seçimlerde ve tüm taşıma tamamlandıktan SONRA çalış.
            // Yükleme sırasındaki sentetik olaylar bu değeri ezip ViewModel'i/filtre paneli state'ini yanlış şekilde güncelleyebilir.
            if (!_sekmeEsitlemeHazir || _sekmeEsitlemeKapali) return;
            // SelectionChanged bubbles, so a ComboBox or ListBox inside a tab would also raise it
            // here; only events from AnaSekmeler itself count.
            if (!ReferenceEquals(e.OriginalSource, AnaSekmeler)) return;
            if (DataContext is CustomerDetailViewModel vm)
            {
                vm.SelectedTabIndex = AnaSekmeler.SelectedIndex;
            }
        }

        private void CopyToClipboard_Click(object sender, MouseButtonEventArgs e)
        {
            // Whitespace-only text is skipped; otherwise the trimmed text is copied.
            if (sender is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text))
            {
                Clipboard.SetText(tb.Text.Trim());
                var originalTooltip = tb.ToolTip;
                tb.ToolTip = "Kopyalandi!";
                // The one-and-a-half-second timer stops itself on its first tick, so it restores
                // the saved tooltip exactly once.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                timer.Tick += (s, args) =>
                {
                    tb.ToolTip = originalTooltip;
                    timer.Stop();
                };
                timer.Start();
            }
        }
    }
}
