/*
 * Code-behind for the data migration screen, whose constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class DataMigrationView : UserControl
{
    public DataMigrationView()
    {
        InitializeComponent();
    }
}
