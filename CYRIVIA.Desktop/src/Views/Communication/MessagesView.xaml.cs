/*
 * Code-behind for the messages screen, which turns combo box selections into the category and
 * priority of a new message. Each ComboBoxItem's Tag text is parsed as the matching enum name and
 * written to the view model.
 */
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Communication;
using CYRIVIA.Domain.Entities.Communication;

namespace CYRIVIA.Desktop.Views.Communication;

public partial class MessagesView : UserControl
{
    public MessagesView()
    {
        InitializeComponent();
    }

    private void CategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // If Tag is missing or not a valid MessageCategory name, TryParse fails and NewCategory
        // keeps its previous value.
        if (DataContext is MessagesViewModel vm
            && sender is ComboBox cb
            && cb.SelectedItem is ComboBoxItem item
            && Enum.TryParse<MessageCategory>(item.Tag?.ToString(), out var cat))
        {
            vm.NewCategory = cat;
        }
    }

    private void PriorityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same Tag parsing as the category box; an unparsable Tag leaves NewPriority unchanged.
        if (DataContext is MessagesViewModel vm
            && sender is ComboBox cb
            && cb.SelectedItem is ComboBoxItem item
            && Enum.TryParse<MessagePriority>(item.Tag?.ToString(), out var prio))
        {
            vm.NewPriority = prio;
        }
    }
}
