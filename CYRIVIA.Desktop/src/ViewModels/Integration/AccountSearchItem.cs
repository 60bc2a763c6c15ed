/*
 * Holds an account code and name, and joins them into one dash-separated display string.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace CYRIVIA.Desktop.ViewModels.Integration;
public class AccountSearchItem
{
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string Display => AccountCode + " — " + AccountName;
}
