/*
 * Holds a read-only message, title and type for a single-button message box, which Ok closes by
 * setting DialogResult on the window it was given.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>Mesaj kutusunun türü (renk ve simge).</summary>
public enum MessageType
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>Tek düğmeli bilgi kutusu; Tamam pencereyi true ile kapatır.</summary>
public partial class MessageDialogViewModel
{
    private readonly Window _window;

    public MessageDialogViewModel(Window window, string message, string title, MessageType messageType)
    {
        _window = window;
        Message = message;
        Title = title;
        MessageType = messageType;
    }

    public string Message { get; }
    public string Title { get; }
    public MessageType MessageType { get; }
    /// <summary>
    /// These flags let the view pick colour and icon; all three are false for Info.
    /// </summary>
    public bool IsError => MessageType == MessageType.Error;
    public bool IsWarning => MessageType == MessageType.Warning;
    public bool IsSuccess => MessageType == MessageType.Success;

    [RelayCommand]
    private void Ok() => _window.DialogResult = true;
}
