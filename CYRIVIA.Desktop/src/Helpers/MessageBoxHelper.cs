namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Message boxes for screens that import them statically; the screens show their messages through
/// WPF's MessageBox and call nothing of this class yet.
/// </summary>
public static class MessageBoxHelper
{
}
