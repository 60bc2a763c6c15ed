using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs;

/// <summary>
/// Güncelleme bilgilendirme penceresi.
/// Üst şeritten sürükle, indirirken kapatma engeli.
/// </summary>
public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>Özel başlık şeridinden pencere taşıma.</summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws if the left button is already released, so the error is ignored.
            try { DragMove(); } catch { }
        }
    }

    /// <summary>İndirme sürerken pencere kapatılamaz.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closing is blocked only while downloading. Without this view model as DataContext, the
        // window always closes.
        if (DataContext is UpdatePromptViewModel vm && vm.IsDownloading)
            e.Cancel = true;
    }
}
