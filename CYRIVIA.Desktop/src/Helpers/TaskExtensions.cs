namespace CYRIVIA.Desktop.Helpers;

/// <summary>Runs a task without awaiting it, handing any exception to a callback instead of losing it.</summary>
public static class TaskExtensions
{
    public static async void SafeFireAndForget(this Task task, Action<Exception>? onException = null, bool continueOnCapturedContext = false)
    {
        try
        {
            await task.ConfigureAwait(continueOnCapturedContext);
        }
        catch (Exception ex) when (onException != null)
        {
            onException(ex);
        }
    }
}
