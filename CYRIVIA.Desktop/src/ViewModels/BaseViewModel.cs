/*
 * Holds the shared view-model state: a loading flag, a title, and error and success messages that
 * clear themselves. Setting a non-empty message starts a countdown (30 s for errors, 4 s for
 * success) that nulls it on the UI dispatcher. A newer message cancels the older countdown.
 * BeginLoading sets IsLoading, and disposing the scope it returns clears it.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels;

/// <summary>
/// Tüm ViewModel'lerin ortak tabanı: yükleniyor durumu, başlık ve kendiliğinden kapanan
/// hata (30 sn) / başarı (4 sn) mesajları.
/// </summary>
public abstract partial class BaseViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    private CancellationTokenSource? _errorDismissCts;

    [ObservableProperty]
    private string? _successMessage;

    private CancellationTokenSource? _successDismissCts;

    [ObservableProperty]
    private string _title = string.Empty;

    /// <summary>
    /// Computed from ErrorMessage, so OnErrorMessageChanged raises its change notification by hand.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    [RelayCommand]
    private void DismissError()
    {
        // Cancelling first stops the pending countdown from firing later. ClearError then sets
        // null, which takes the early return in OnErrorMessageChanged.
        _errorDismissCts?.Cancel();
        ClearError();
    }

    protected void SetError(string message)
    {
        ErrorMessage = message;
    }

    protected void ClearError()
    {
        ErrorMessage = null;
    }

    /// <summary>Sets IsLoading until the returned scope is disposed.</summary>
    protected IDisposable BeginLoading(string? message = null)
    {
        // Scopes are not counted: disposing any scope sets IsLoading to false, even if another
        // scope is still open.
        IsLoading = true;
        return new LoadingScope(this);
    }

    private sealed class LoadingScope(BaseViewModel owner) : IDisposable
    {
        public void Dispose() => owner.IsLoading = false;
    }

    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);

    public void DismissSuccessAction()
    {
        _successDismissCts?.Cancel();
        SuccessMessage = null;
    }

    protected void SetSuccess(string message)
    {
        SuccessMessage = message;
    }

    public virtual void OnNavigatedBack()
    {
    }

    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
        if (string.IsNullOrEmpty(value)) return;

        // Only the latest message's countdown survives. An error set at 0 s and replaced at 20 s
        // stays until 50 s.
        _errorDismissCts?.Cancel();
        _errorDismissCts = new CancellationTokenSource();
        var token = _errorDismissCts.Token;
        Task.Delay(30000, token).ContinueWith(_ =>
        {
            // The continuation has no token, so it also runs when the delay is cancelled; this
            // check skips clearing in that case. If Application.Current is null, nothing is
            // cleared.
            if (!token.IsCancellationRequested)
                System.Windows.Application.Current?.Dispatcher.Invoke(() => ErrorMessage = null);
        }, TaskScheduler.Default);
    }

    partial void OnSuccessMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasSuccess));
        if (string.IsNullOrEmpty(value)) return;

        // Same scheme as for errors, with a 4 s delay; a new success message restarts the
        // countdown.
        _successDismissCts?.Cancel();
        _successDismissCts = new CancellationTokenSource();
        var token = _successDismissCts.Token;
        Task.Delay(4000, token).ContinueWith(_ =>
        {
            if (!token.IsCancellationRequested)
                System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null);
        }, TaskScheduler.Default);
    }
}
