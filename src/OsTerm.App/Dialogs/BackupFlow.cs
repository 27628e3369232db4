using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Services;
using OsTerm.App.Theme;
using OsTerm.Application.Services;
using OsTerm.Core.Ports;
using OsTerm.Localization;

namespace OsTerm.App.Dialogs;

/// <summary>Exporting and restoring the encrypted backup: the dialogs around <see cref="SecurityService"/>.</summary>
internal static class BackupFlow
{
    private const string Extension = ".ostermbackup";

    /// <summary>
    /// Picks a backup, asks its password, shows what it holds and restores it. True when the
    /// data was replaced, so the caller reloads what it shows.
    /// </summary>
    public static async Task<bool> RestoreAsync(AppServices services, DialogService dialogs, DesktopServices desktop)
    {
        var file = await desktop.PickOpenFileAsync(Extension);
        if (file is null) return false;
        string? password = await dialogs.PromptAsync(Strings.ImportBackup, Strings.BackupPassword, "", secret: true);
        if (password is null) return false;

        // The archive asks for confirmation after its own awaits, off the UI thread; the dialog
        // has to be shown from the thread this flow started on.
        var ui = DispatcherQueue.GetForCurrentThread();
        Task<bool> Confirm(BackupSummary summary)
        {
            TaskCompletionSource<bool> answer = new();
            ui.TryEnqueue(async () =>
            {
                try { answer.SetResult(await ConfirmAsync(dialogs, summary)); }
                catch (Exception ex) { answer.SetException(ex); }
            });
            return answer.Task;
        }

        BackupImportResult result;
        await using (var stream = await file.OpenStreamForReadAsync())
            result = await services.Security.ImportBackupAsync(stream, password, Confirm, CancellationToken.None);
        switch (result)
        {
            case BackupImportResult.Imported:
                await dialogs.MessageAsync(Strings.ImportBackup, Strings.BackupRestored);
                return true;
            case BackupImportResult.Corrupt:
                await dialogs.MessageAsync(Strings.ImportBackup, Strings.BackupWrongPassword);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// The restore replaces everything, and a backup can bring commands that run by themselves
    /// (startup commands, auto-run snippets) and tunnels, so those are listed one by one.
    /// </summary>
    private static Task<bool> ConfirmAsync(DialogService dialogs, BackupSummary summary)
    {
        StackPanel content = new() { Spacing = 8, MaxWidth = 520 };
        content.Children.Add(DialogService.Wrapping(UiText.Format(Strings.BackupImportConfirm,
            $" ({summary.Profiles}), {Strings.SshKeys} ({summary.Keys}), {Strings.KnownHosts} ({summary.KnownHosts}), ",
            $"{Strings.Snippets} ({summary.Snippets})")));
        AddList(Strings.StartupCommand, summary.StartupCommands);
        AddList(Strings.Snippets, summary.AutoRunSnippets);
        AddList(Strings.PortForwards, summary.Tunnels);
        return ShowAsync();

        void AddList(string header, IReadOnlyList<string> lines)
        {
            if (lines.Count == 0) return;
            content.Children.Add(new TextBlock { Text = header, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            foreach (var line in lines)
                content.Children.Add(new TextBlock { Text = line, FontFamily = OsanTheme.Mono, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        }

        async Task<bool> ShowAsync()
        {
            ContentDialog dialog = new()
            {
                Title = Strings.ImportBackup,
                Content = new ScrollViewer { Content = content, MaxHeight = 420 },
                PrimaryButtonText = Strings.ImportBackup,
                CloseButtonText = Strings.Cancel,
                // Replacing everything is never the default answer.
                DefaultButton = ContentDialogButton.Close,
            };
            return await dialogs.ShowAsync(dialog) == ContentDialogResult.Primary;
        }
    }

    /// <summary>
    /// Asks the backup password twice (and the master password when one is set), writes the
    /// backup in memory first so a wrong password leaves no empty file behind, then saves it.
    /// </summary>
    public static async Task ExportAsync(AppServices services, DialogService dialogs, DesktopServices desktop)
    {
        bool hasMaster = services.Security.HasMasterPassword;
        string? error = null;
        MemoryStream backup = new();
        while (true)
        {
            PasswordBox current = new() { Header = Strings.CurrentMasterPassword };
            PasswordBox password = new() { Header = Strings.BackupPassword };
            PasswordBox confirm = new() { Header = Strings.ConfirmPassword };
            StackPanel content = new() { Spacing = 12, MinWidth = 360 };
            if (error is not null)
                content.Children.Add(new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Foreground = OsanTheme.Current.Error });
            if (hasMaster) content.Children.Add(current);
            content.Children.Add(password);
            content.Children.Add(confirm);
            ContentDialog dialog = new()
            {
                Title = Strings.ExportBackup,
                Content = content,
                PrimaryButtonText = Strings.ExportBackup,
                CloseButtonText = Strings.Cancel,
            };
            if (await dialogs.ShowAsync(dialog) != ContentDialogResult.Primary) return;

            if (!SecurityService.IsAcceptablePassword(password.Password)) error = Strings.PasswordTooShort;
            else if (password.Password != confirm.Password) error = Strings.PasswordsDoNotMatch;
            else if (!await services.Security.ExportBackupAsync(hasMaster ? current.Password : null, backup,
                         password.Password, CancellationToken.None)) error = Strings.WrongPassword;
            else break;
        }

        var file = await desktop.PickSaveFileAsync($"osterm-{DateTime.Now:yyyy-MM-dd}", Strings.BackupFileType, Extension);
        if (file is null) return;
        await using (var stream = await file.OpenStreamForWriteAsync())
        {
            // An existing file picked for overwrite may be longer than the new backup.
            stream.SetLength(0);
            backup.Position = 0;
            await backup.CopyToAsync(stream);
        }
        await dialogs.MessageAsync(Strings.ExportBackup, Strings.BackupExported);
    }
}
