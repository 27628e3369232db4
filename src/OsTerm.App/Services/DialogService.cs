using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using OsTerm.Localization;

namespace OsTerm.App.Services;

/// <summary>
/// Modal dialogs, wired to a window's element tree. At most one dialog is on screen at a time
/// — WinUI's own rule, surfaced as a service so two concurrent confirmations can't throw.
/// </summary>
internal sealed class DialogService
{
    private readonly Func<Microsoft.UI.Xaml.XamlRoot?> _xamlRoot;
    /// <summary>
    /// Completes when the most recently queued dialog finishes. Starts as already completed.
    /// </summary>
    private Task _tail;

    public DialogService(Func<Microsoft.UI.Xaml.XamlRoot?> xamlRoot)
    {
        _xamlRoot = xamlRoot;
        _tail = Task.CompletedTask;
    }

    /// <summary>Shows the dialog after whatever else is pending, so none are dropped.</summary>
    public async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        var previous = _tail;
        var ours = new TaskCompletionSource();
        // The tail is swapped before waiting, so each call queues behind the one before it in call
        // order.
        _tail = ours.Task;                         // new requests queue behind ours
        // Never faults: tail tasks complete only through SetResult.
        await previous;
        // The finally always releases the next caller, even if showing throws, so the queue can't
        // stall.
        try
        {
            // The root is resolved when the dialog is shown, not when the service is built.
            dialog.XamlRoot = _xamlRoot();
            // A default set by the caller is kept. Otherwise the default is Primary when a primary
            // button exists, and Close when it doesn't.
            if (dialog.DefaultButton == ContentDialogButton.None)
                dialog.DefaultButton = dialog.PrimaryButtonText.Length > 0
                    ? ContentDialogButton.Primary : ContentDialogButton.Close;
            return await dialog.ShowAsync();
        }
        finally { ours.SetResult(); }
    }

    /// <summary>A one-line message with a single way out.</summary>
    public Task MessageAsync(string title, string message)
    {
        var dialog = new ContentDialog { Title = title, Content = Wrapping(message) };
        dialog.CloseButtonText = Strings.Ok;
        return ShowAsync(dialog);
    }

    /// <summary>Lets the user cancel before a change that can't be undone.</summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        var dialog = new ContentDialog { Title = title, Content = Wrapping(message) };
        dialog.PrimaryButtonText = confirmText;
        dialog.CloseButtonText = Strings.Cancel;
        return await ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>Asks for one value; returns null if cancelled.</summary>
    public async Task<string?> PromptAsync(string title, string label, string initial = "", bool secret = false)
    {
        Microsoft.UI.Xaml.Controls.Control input = secret
            ? new PasswordBox { Header = label, Password = initial }
            : new TextBox { Header = label, Text = initial };
        var dialog = new ContentDialog { Title = title, Content = input };
        dialog.PrimaryButtonText = Strings.Ok;
        dialog.CloseButtonText = Strings.Cancel;
        // The input is focused as soon as the dialog has loaded.
        dialog.Loaded += (_, _) => input.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        // Close, Escape and every result other than Primary all count as cancel.
        if (await ShowAsync(dialog) != ContentDialogResult.Primary) return null;
        return input is PasswordBox passwordBox ? passwordBox.Password : ((TextBox)input).Text;
    }

    /// <summary>A plain text block that wraps — the shared body style for message dialogs.</summary>
    public static Microsoft.UI.Xaml.Controls.TextBlock Wrapping(string text) => new()
    {
        Text = text, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, IsTextSelectionEnabled = true,
    };
}
