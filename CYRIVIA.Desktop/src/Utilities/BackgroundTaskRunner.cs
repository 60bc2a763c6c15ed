namespace CYRIVIA.Desktop.Utilities;

/// <summary>
/// Background work of the screens that import it statically; they call nothing of this class yet.
/// </summary>
public static class BackgroundTaskRunner
{
}
