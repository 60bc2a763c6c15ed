namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// A generation counter for work that follows a selection (such as the customer of a form):
/// Begin starts a new generation when the selection changes, and work started under an older
/// generation sees IsStale and drops its result.
/// </summary>
public sealed class CascadeGuard
{
    private int _current;

    /// <summary>The generation now in force.</summary>
    public int Current => Volatile.Read(ref _current);

    /// <summary>Starts a new generation and returns its token.</summary>
    public int Begin() => Interlocked.Increment(ref _current);

    /// <summary>True when a newer generation has begun since the token was taken.</summary>
    public bool IsStale(int token) => token != Current;
}
