using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Purchasing;

namespace CYRIVIA.Desktop.Views.Purchasing;

/// <summary>Satınalma Talebi form code-behind — satır ekleme butonu + DataGrid sağ-tık satır seçimi.</summary>
public partial class PurchaseRequisitionFormView : UserControl
{
    public PurchaseRequisitionFormView() => InitializeComponent();

    /// <summary>
    /// Adds a line from the entry fields. A catalog product is used when one is selected and its
    /// name is unchanged; otherwise a free-text line is added.
    /// </summary>
    private void AddLineButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PurchaseRequisitionFormViewModel vm) return;

        // SelectedValue is not an int when nothing is picked, so 0 stands for "no product" and,
        // likewise, "no unit".
        int productId = NewProductCombo.SelectedValue is int pid ? pid : 0;
        int unitId    = NewUnitCombo.SelectedValue    is int uid ? uid : 0;
        // An empty quantity becomes 1 and an empty price 0, and both are cast to decimal for the
        // view model.
        double qty    = NewQuantity.Value             ?? 1;
        double price  = NewEstPrice.Value             ?? 0;
        // Combobox editable — kullanıcı listede olmayan bir ürün adı yazdıysa, ProductId=0 ile
        // free-text satır ekle.
        string typedText = NewProductCombo.Text?.Trim() ?? "";
        if (productId > 0)
        {
            // Eğer combobox metni liste'deki ProductName ile aynıysa productId kullanılır;
            // aksi takdirde (ör. yeni bir isim, liste'de değil) productId 0 sayılır.
            if (NewProductCombo.SelectedItem is CYRIVIA.Domain.Entities.MDM.Product sel
                && !string.Equals(typedText, sel.ProductName, StringComparison.Ordinal))
            {
                productId = 0; // free-text moda düşür
            }
        }
        bool added = productId > 0
            ? vm.AddDetailWithValues(productId, (decimal)qty, unitId, (decimal)price)
            : vm.AddFreeTextDetailWithValues(typedText, (decimal)qty, unitId, (decimal)price);
        // Fields are reset only when the view model accepted the line, so a rejected entry stays
        // for correction.
        if (added)
        {
            // Yeni satır eklendi — sabit form alanlarını temizle, focus tekrar başa al
            NewProductCombo.SelectedIndex = -1;
            NewProductCombo.Text = string.Empty;
            NewQuantity.Value    = 1;
            NewUnitCombo.SelectedIndex = -1;
            NewEstPrice.Value    = 0;
            NewProductCombo.Focus();
        }
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row) row.IsSelected = true;
    }
}
