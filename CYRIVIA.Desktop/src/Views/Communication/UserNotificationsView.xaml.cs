/*
 * Code-behind for the user notifications screen, holding only the constructor.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Communication;

public partial class UserNotificationsView : UserControl
{
    public UserNotificationsView()
    {
        InitializeComponent();
    }
}
