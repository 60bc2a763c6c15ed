namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class EditProductViewModel : PageViewModel
{
}
