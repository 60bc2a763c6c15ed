/*
 * Code-behind for the user tasks screen, which maps the edit priority combo box selection onto the
 * view model. The selected item's Tag text is parsed as a UserTaskPriority name.
 */
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Communication;
using CYRIVIA.Domain.Entities.Communication;

namespace CYRIVIA.Desktop.Views.Communication;

public partial class UserTasksView : UserControl
{
    public UserTasksView()
    {
        InitializeComponent();
    }

    private void EditPriorityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When the Tag cannot be parsed as a UserTaskPriority, EditPriority is left as it was.
        if (DataContext is UserTasksViewModel vm
            && sender is ComboBox cb
            && cb.SelectedItem is ComboBoxItem item
            && Enum.TryParse<UserTaskPriority>(item.Tag?.ToString(), out var prio))
        {
            vm.EditPriority = prio;
        }
    }
}
