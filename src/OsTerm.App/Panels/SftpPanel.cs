/*
 * Shows the remote files of a session in a side panel and runs file operations on them. The
 * constructor lays out the toolbar, path, list and status line, then starts OpenAsync, which
 * awaits the supplied opener and keeps the browser it returns. Every later remote step goes
 * through TryAsync, which does nothing until a browser is there and writes expected failures to
 * the status line. _directory holds the listing on screen, and each operation that changes it
 * lists it again afterwards. Dispose cancels _closing, whose token every remote call takes, and
 * starts closing the browser.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Services;
using OsTerm.App.Theme;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Localization;

namespace OsTerm.App.Panels;

/// <summary>
/// The remote files of an SSH tab over SFTP: browse, transfer, create, rename, delete, and
/// change the terminal's directory to the one shown. The browser lives as long as the panel.
/// </summary>
internal sealed class SftpPanel : SidePanel, IDisposable
{
    private readonly DialogService _dialogs;
    private readonly DesktopServices _desktop;
    private readonly Action<string> _changeDirectory;
    /// <summary>
    /// Cancelled only by Dispose; OpenAsync also checks it so that a browser arriving after the
    /// panel closed is closed rather than kept.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly TextBlock _path = new() { FontFamily = OsanTheme.Mono, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(16, 0, 16, 4) };
    private readonly StackPanel _list = new() { Spacing = 2, Padding = new Thickness(8, 0, 8, 8) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8, Margin = new Thickness(16, 4, 16, 8) };
    /// <summary>
    /// Null until opening succeeds and again after Dispose; TryAsync and UploadAsync do nothing
    /// while it is null.
    /// </summary>
    private ISftpBrowser? _browser;
    /// <summary>
    /// Set only when TryAsync shows an error, so a later success clears that error but leaves other
    /// status text, such as the transfer result, alone.
    /// </summary>
    private bool _showsError;
    /// <summary>
    /// Changes only after a listing succeeds, so Up, Refresh, new folder, upload and the directory
    /// change all act on the directory that is shown.
    /// </summary>
    private string _directory = "/";

    public SftpPanel(Func<CancellationToken, Task<ISftpBrowser?>> open, string? startDirectory,
        DialogService dialogs, DesktopServices desktop, Action<string> changeDirectory)
        : base(Strings.Files)
    {
        _dialogs = dialogs;
        _desktop = desktop;
        _changeDirectory = changeDirectory;

        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(8, 0, 8, 4) };
        // The lambdas read _directory when clicked, not when the buttons are built, so they follow
        // every later listing.
        toolbar.Children.Add(Ui.IconButton("\uE74A", Strings.SftpUp, () => _ = ShowAsync(RemotePath.ParentOf(_directory)), 36));
        toolbar.Children.Add(Ui.IconButton("\uE72C", Strings.Refresh, () => _ = ShowAsync(_directory), 36));
        toolbar.Children.Add(Ui.IconButton("\uE8F4", Strings.NewFolder, () => _ = NewFolderAsync(), 36));
        toolbar.Children.Add(Ui.IconButton("\uE898", Strings.Upload, () => _ = UploadAsync(), 36));
        toolbar.Children.Add(Ui.IconButton("\uE756", Strings.OpenInFolder, () => _changeDirectory(_directory), 36));

        Grid body = new();
        // Four rows: toolbar, path, list and status; only the list row takes the remaining height,
        // which keeps the status line at the bottom.
        for (int i = 0; i < 4; i++)
            body.RowDefinitions.Add(new RowDefinition { Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        body.Children.Add(toolbar);
        Grid.SetRow(_path, 1);
        body.Children.Add(_path);
        ScrollViewer scroll = new() { Content = _list };
        Grid.SetRow(scroll, 2);
        body.Children.Add(scroll);
        Grid.SetRow(_status, 3);
        body.Children.Add(_status);
        Body = body;

        // The constructor cannot await, so opening runs on its own and reports the expected
        // failures in the status line.
        _ = OpenAsync(open, startDirectory);
    }

    public void Dispose()
    {
        _closing.Cancel();
        // The close is started but not awaited; clearing _browser makes any later TryAsync call
        // return false.
        _ = _browser?.DisposeAsync().AsTask();
        _browser = null;
    }

    private async Task OpenAsync(Func<CancellationToken, Task<ISftpBrowser?>> open, string? startDirectory)
    {
        _status.Text = Strings.SftpOpening;
        ISftpBrowser? browser;
        // Cancellation from closing the panel ends quietly, any other cancellation is shown as
        // cancelled, and a remote failure shows its message.
        try { browser = await open(_closing.Token); }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { return; }
        catch (OperationCanceledException) { _status.Text = Strings.FailureCancelled; return; }
        catch (RemoteOperationException ex) { _status.Text = ex.Message; return; }
        // A null result leaves the panel without a browser, so every toolbar action stays inert
        // and only this message shows.
        if (browser is null) { _status.Text = Strings.SftpSshOnly; return; }
        // The panel may have closed while the channel was opening; nobody else would close it then.
        if (_closing.IsCancellationRequested) { await browser.DisposeAsync(); return; }
        _browser = browser;
        _status.Text = "";
        // The shell's reported directory (OSC 7) first, so the files match where the user is.
        await ShowAsync(startDirectory ?? browser.HomeDirectory);
    }

    /// <summary>Lists <paramref name="directory"/>; on failure the previous listing stays.</summary>
    private async Task ShowAsync(string directory)
    {
        IReadOnlyList<RemoteFile>? files = null;
        // files is assigned inside the step, so it stays null when TryAsync fails or gives up, and
        // then nothing on screen changes.
        if (!await TryAsync(async browser => files = await browser.ListAsync(directory, _closing.Token)) || files is null) return;
        _directory = directory;
        _path.Text = directory;
        _list.Children.Clear();
        if (files.Count == 0)
            _list.Children.Add(new TextBlock { Text = Strings.SftpEmpty, Opacity = 0.7, Margin = new Thickness(8) });
        // Descending on IsDirectory puts folders first, then names compare ignoring case: a folder
        // "src" comes before files "A.txt" and "b.txt".
        foreach (var file in files.OrderByDescending(f => f.IsDirectory).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            _list.Children.Add(Row(file));
    }

    /// <summary>
    /// Each row has a stretching button that shows icon, name and details, plus an optional menu
    /// button in an auto-sized column.
    /// </summary>
    private Grid Row(RemoteFile file)
    {
        var theme = OsanTheme.Current;
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid content = new() { ColumnSpacing = 10 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Icons.Glyph(file.IsDirectory ? "\uE8B7" : "\uE8A5", 16, theme.OnSurfaceVariant);
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);
        StackPanel text = new();
        text.Children.Add(new TextBlock { Text = file.Name, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = file.IsDirectory ? file.PermissionString : $"{UiText.Size(file.SizeBytes)} · {file.PermissionString}",
            FontFamily = OsanTheme.Mono,
            FontSize = 11,
            Opacity = 0.7,
        });
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        Button open = Ui.Flat(new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 4, 8, 4),
        }, OsanTheme.Transparent, theme.SurfaceContainerHigh, theme.OnSurface);
        // Folders open on click; files have their actions in the menu.
        if (file.IsDirectory) open.Click += (_, _) => _ = ShowAsync(file.Path);
        row.Children.Add(open);

        MenuFlyout menu = new();
        // Download is offered for files only, since folders open on click instead.
        if (!file.IsDirectory) Item(Strings.Download, () => DownloadAsync(file));
        // SSH.NET resolves every path through its target, so a link would rename or delete that instead.
        if (!file.IsSymlink)
        {
            Item(Strings.Rename, () => RenameAsync(file));
            Item(Strings.Delete, () => DeleteAsync(file));
        }
        // A link to a folder has nothing to offer, so it gets no menu button.
        if (menu.Items.Count == 0) return row;
        // The click action is empty because the attached flyout opens the menu.
        Button more = Ui.IconButton(Icons.MoreVertical(16), Strings.More, () => { }, 32);
        more.Flyout = menu;
        more.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(more, 1);
        row.Children.Add(more);
        return row;

        void Item(string label, Func<Task> action)
        {
            MenuFlyoutItem item = new() { Text = label };
            // The task is discarded; the actions route their remote steps through TryAsync, so
            // remote and IO failures land in the status line.
            item.Click += (_, _) => _ = action();
            menu.Items.Add(item);
        }
    }

    private async Task NewFolderAsync()
    {
        string? name = await _dialogs.PromptAsync(Strings.NewFolder, Strings.Name);
        // A cancelled prompt gives null; the name is trimmed both for the check and for the path
        // it joins.
        if (name is null || !RemotePath.IsValidName(name.Trim())) return;
        if (await TryAsync(b => b.CreateDirectoryAsync(RemotePath.Join(_directory, name.Trim()), _closing.Token)))
            await ShowAsync(_directory);
    }

    private async Task RenameAsync(RemoteFile file)
    {
        string? name = await _dialogs.PromptAsync(Strings.Rename, Strings.Name, file.Name);
        // Only a plain name is taken, so a rename cannot move the file elsewhere.
        if (name is null || name.Trim() == file.Name || !RemotePath.IsValidName(name.Trim())) return;
        // The new path stays in the shown directory, so a rename changes only the name.
        if (await TryAsync(b => b.RenameAsync(file.Path, RemotePath.Join(_directory, name.Trim()), _closing.Token)))
            await ShowAsync(_directory);
    }

    private async Task DeleteAsync(RemoteFile file)
    {
        if (!await _dialogs.ConfirmAsync(Strings.Delete, UiText.Format(Strings.DeleteFileConfirm, file.Name), Strings.Delete)) return;
        if (await TryAsync(b => b.DeleteAsync(file, _closing.Token)))
            await ShowAsync(_directory);
    }

    private async Task UploadAsync()
    {
        // Checked before the picker so no file is chosen when there is nothing to upload to.
        if (_browser is null) return;
        var local = await _desktop.PickOpenFileAsync();
        if (local is null) return;
        // The upload keeps the local file's name inside the shown directory, writing to that path
        // on the server.
        string target = RemotePath.Join(_directory, local.Name);
        if (await TransferAsync(async b =>
            {
                await using var source = await local.OpenStreamForReadAsync();
                await b.UploadAsync(source, target, _closing.Token);
            }))
            await ShowAsync(_directory);
    }

    private async Task DownloadAsync(RemoteFile file)
    {
        // The save picker needs a type; "." stands for a name without an extension.
        string extension = Path.GetExtension(file.Name);
        // "log.txt" offers ".txt" as both type name and extension; "README" has an empty
        // extension, and "file." has just ".", so both fall back to the Files type with ".".
        var local = await _desktop.PickSaveFileAsync(file.Name, extension.Length > 1 ? extension : Strings.Files, extension.Length > 1 ? extension : ".");
        if (local is null) return;
        await TransferAsync(async b =>
        {
            await using var destination = await local.OpenStreamForWriteAsync();
            // A picked file that already exists may be longer than the download, so it is emptied
            // first.
            destination.SetLength(0);
            await b.DownloadAsync(file.Path, destination, _closing.Token);
        });
    }

    private async Task<bool> TransferAsync(Func<ISftpBrowser, Task> transfer)
    {
        // On failure TryAsync replaces this with the failed message and reason; on cancellation it
        // returns false without touching the status, so "Transferring" stays.
        _status.Text = Strings.Transferring;
        bool done = await TryAsync(transfer, Strings.TransferFailed);
        if (done) _status.Text = Strings.TransferDone;
        return done;
    }

    /// <summary>Runs one remote step; a failure is shown in the status line instead of thrown.</summary>
    private async Task<bool> TryAsync(Func<ISftpBrowser, Task> step, string? failed = null)
    {
        // Without a browser the step never runs and the status line is left as it is.
        if (_browser is not { } browser) return false;
        try
        {
            await step(browser);
            // A step that succeeds clears the error an earlier one left.
            if (_showsError) { _status.Text = ""; _showsError = false; }
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) when (ex is RemoteOperationException or IOException or UnauthorizedAccessException)
        {
            // With a prefix the line reads as the prefix, a colon and the exception message, as in
            // the transfer case.
            _status.Text = failed is null ? ex.Message : $"{failed}: {ex.Message}";
            _showsError = true;
            return false;
        }
    }
}
