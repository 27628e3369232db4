using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Services;
using OsTerm.Core.Ports;
using OsTerm.Localization;

namespace OsTerm.App.Dialogs;

/// <summary>What the user chose for a vault file that cannot be read.</summary>
internal enum UnreadableChoice
{
    RestoreBackup,
    StartFresh,
    Quit,
}

/// <summary>The start-up questions about the vault: its master password, or what to do when it is unreadable.</summary>
internal static class VaultDialogs
{
    /// <summary>
    /// Asks for the master password until the vault opens; false when the user cancels.
    /// A wrong password keeps the dialog coming back with the reason shown above the box.
    /// </summary>
    public static async Task<bool> UnlockAsync(IVault vault, DialogService dialogs)
    {
        string? error = null;
        while (true)
        {
            PasswordBox password = new() { Header = Strings.Password };
            StackPanel content = new() { Spacing = 12, MinWidth = 360 };
            content.Children.Add(DialogService.Wrapping(Strings.UnlockBody));
            if (error is not null)
                content.Children.Add(new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Foreground = Theme.OsanTheme.Current.Error });
            content.Children.Add(password);
            ContentDialog dialog = new()
            {
                Title = Strings.UnlockTitle,
                Content = content,
                PrimaryButtonText = Strings.Unlock,
                CloseButtonText = Strings.Cancel,
            };
            dialog.Loaded += (_, _) => password.Focus(FocusState.Programmatic);
            if (await dialogs.ShowAsync(dialog) != ContentDialogResult.Primary) return false;
            if (await vault.UnlockAsync(password.Password)) return true;
            // A file that turned out damaged is no password problem; the caller handles that state.
            if (vault.State != VaultState.Locked) return false;
            error = Strings.WrongPassword;
        }
    }

    /// <summary>Three ways on when the vault file exists but cannot be decrypted; closing the dialog quits.</summary>
    public static async Task<UnreadableChoice> AskUnreadableAsync(DialogService dialogs)
    {
        ContentDialog dialog = new()
        {
            Title = Strings.VaultUnreadableTitle,
            Content = DialogService.Wrapping(Strings.VaultUnreadableBody),
            PrimaryButtonText = Strings.ImportBackup,
            SecondaryButtonText = Strings.StartFresh,
            CloseButtonText = Strings.Quit,
        };
        return await dialogs.ShowAsync(dialog) switch
        {
            ContentDialogResult.Primary => UnreadableChoice.RestoreBackup,
            ContentDialogResult.Secondary => UnreadableChoice.StartFresh,
            _ => UnreadableChoice.Quit,
        };
    }
}
