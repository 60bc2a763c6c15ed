/*
 * Copies product and unit choices from combo boxes inside the bill-of-materials editor's row
 * templates onto the row entity each combo box is bound to. Each handler finds its row through the
 * combo box's own DataContext, so it acts only when the combo sits in a BOMDetail or BOMOutput
 * row. A product picked for a detail row is handed to the view model, while output and unit
 * choices are written straight onto the entity.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class CreateEditBOMView : UserControl
    {
        public CreateEditBOMView()
        {
            InitializeComponent();
        }

        private void DetailProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives a null SelectedItem and fails the type test, so the
            // handler does nothing.
            if (sender is ComboBox combo && combo.SelectedItem is Product product)
            {
                if (combo.DataContext is BOMDetail detail)
                {
                    // The row itself is the combo's DataContext, while the control's DataContext
                    // is the view model that decides how the product choice fills the detail row.
                    if (DataContext is CreateEditBOMViewModel vm)
                    {
                        vm.OnDetailProductSelected(detail, product);
                    }
                }
            }
        }

        private void OutputProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.SelectedItem is Product product)
            {
                if (combo.DataContext is BOMOutput output)
                {
                    // Picking a product resets the output's unit to that product's base unit, so a
                    // unit chosen earlier is replaced and must be picked again afterwards.
                    output.UnitId = product.BaseUnitId;
                    output.Product = product;
                    output.Unit = product.BaseUnit;
                }
            }
        }

        private void DetailUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.SelectedItem is Unit unit)
            {
                if (combo.DataContext is BOMDetail detail)
                {
                    // Both the Id and the navigation property are set so the two stay consistent
                    // on the row.
                    detail.UnitId = unit.Id;
                    detail.Unit = unit;
                }
            }
        }

        private void OutputUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.SelectedItem is Unit unit)
            {
                if (combo.DataContext is BOMOutput output)
                {
                    output.UnitId = unit.Id;
                    output.Unit = unit;
                }
            }
        }
    }
}
