/*
 * Manages the stored SSH keys in one dialog: it lists each key from the key service and lets the
 * user import a key file, copy a public key line, rename a key or delete one. The list panel and
 * message line are built once in the constructor and shared by everything else. ShowAsync places
 * them in the dialog, Reload rebuilds the rows after each change, and the row and import handlers
 * write status text or prompts into them. Import retries with a passphrase prompt for as long as
 * the service asks for one.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Services;
using OsTerm.Localization;

namespace OsTerm.App.Dialogs;

/// <summary>専用鍵の一覧管理: 取り込み・名前変更・削除・公開鍵コピー。</summary>
internal sealed class KeyManager
{
    private readonly AppServices _services;
    private readonly DialogService _dialogs;
    private readonly DesktopServices _desktop;
    /// <summary>
    /// Holds one Row per key, plus any passphrase prompt or delete confirmation button inserted
    /// among the rows; Reload clears all of them.
    /// </summary>
    private readonly StackPanel _list;
    /// <summary>
    /// The single status line for copy, import and delete feedback; each action overwrites what the
    /// previous one wrote.
    /// </summary>
    private readonly TextBlock _message;

    public KeyManager(AppServices services, DialogService dialogs, DesktopServices desktop)
    {
        _services = services;
        _dialogs = dialogs;
        _desktop = desktop;
        _list = new StackPanel { Spacing = 6, MinWidth = 440 };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap };
    }

    public async Task ShowAsync()
    {
        var import = new Button { Content = Strings.ImportKey };
        import.Click += async (_, _) => await ImportAsync();
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(import);
        content.Children.Add(_message);
        content.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 400 });
        // Filled before the dialog opens so the current keys show at once; later changes call
        // Reload again rather than editing rows in place.
        Reload();
        await _dialogs.ShowAsync(new ContentDialog
        {
            Title = Strings.SshKeys,
            Content = content,
            CloseButtonText = Strings.Close,
        });
    }

    private void Reload()
    {
        _list.Children.Clear();
        var keys = _services.KeyService.GetAll();
        // An empty store gets a placeholder line, and the loop below then adds nothing.
        if (keys.Count == 0)
            _list.Children.Add(new TextBlock { Text = Strings.NoKeys, Opacity = 0.7 });
        foreach (var key in keys)
            _list.Children.Add(Row(key));
    }

    private Grid Row(Core.Model.SshKey key)
    {
        var row = new Grid { ColumnSpacing = 4 };
        // Column 0 takes the remaining width for the name and details; columns 1 to 3 size to the
        // copy, rename and delete buttons placed by Add.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        for (var i = 0; i < 3; i++)
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = key.Name, FontWeight = FontWeights.SemiBold });
        info.Children.Add(new TextBlock
        {
            Text = $"{key.Algorithm} {key.Bits} · {key.FingerprintSha256}",
            Opacity = 0.7,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        row.Children.Add(info);
        Add(1, Symbol.Copy, Strings.CopyPublicKey, () =>
        {
            DesktopServices.CopyText(key.PublicKeyLine);
            _message.Text = Strings.Copied;
        });
        Add(2, Symbol.Rename, Strings.Rename, () =>
        {
            var box = new TextBox { Text = key.Name };
            var save = new Button { Content = Strings.Save };
            var inline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            inline.Children.Add(box);
            inline.Children.Add(save);
            // Spanning all four columns lays the editor over the buttons, and the info panel is
            // hidden behind it; the editor is never removed directly, because Reload after saving
            // rebuilds the row without it.
            Grid.SetColumnSpan(inline, 4);
            row.Children.Add(inline);
            info.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            save.Click += async (_, _) =>
            {
                await _services.KeyService.RenameAsync(key.Id, box.Text);
                Reload();
            };
        });
        Add(3, Symbol.Delete, Strings.Delete, () =>
        {
            _message.Text = UiText.Format(Strings.DeleteKeyConfirm, key.Name);
            var confirm = new Button { Content = Strings.Delete };
            confirm.Click += async (_, _) =>
            {
                await _services.KeyService.DeleteAsync(key.Id);
                _message.Text = "";
                Reload();
            };
            // The confirm button goes into the list just below this row, not into the grid;
            // deletion happens only when it is clicked, and the following Reload removes it.
            _list.Children.Insert(_list.Children.IndexOf(row) + 1, confirm);
        });

        // Puts an icon button with a tooltip into the given column of this row; each click runs
        // the action.
        void Add(int column, Symbol symbol, string tooltip, Action action)
        {
            var button = new Button { Content = new SymbolIcon(symbol) };
            ToolTipService.SetToolTip(button, tooltip);
            button.Click += (_, _) => action();
            Grid.SetColumn(button, column);
            row.Children.Add(button);
        }

        return row;
    }

    private async Task ImportAsync()
    {
        var file = await _desktop.PickOpenFileAsync();
        if (file is null)
            return;
        byte[] data;
        try
        {
            await using var stream = await file.OpenStreamForReadAsync();
            // Length is checked before the buffer is allocated, so an oversized file is reported
            // as unsupported without being read.
            if (stream.Length > Core.Model.SshKey.MaxFileBytes)
            {
                _message.Text = Strings.KeyUnsupported;
                return;
            }
            data = new byte[stream.Length];
            await stream.ReadExactlyAsync(data);
        }
        catch (IOException ex)
        {
            // Read failures appear in the message line instead of escaping the click handler.
            _message.Text = ex.Message;
            return;
        }
        // The first attempt passes no passphrase; the service's result decides whether one is
        // asked for.
        await TryImportAsync(file.Name, data, null);
    }

    private async Task TryImportAsync(string name, byte[] data, string? passphrase)
    {
        var result = await _services.KeyService.ImportAsync(name, data, passphrase);
        switch (result)
        {
            case Core.Model.KeyImportResult.Success:
                _message.Text = "";
                Reload();
                break;
            // Both cases show a passphrase prompt at the top of the list; the message tells
            // whether this is the first request or a retry after a wrong passphrase.
            case Core.Model.KeyImportResult.NeedsPassphrase or Core.Model.KeyImportResult.WrongPassphrase:
                _message.Text = result is Core.Model.KeyImportResult.WrongPassphrase
                    ? Strings.KeyWrongPassphrase
                    : Strings.KeyNeedsPassphrase;
                var box = new PasswordBox { Header = Strings.Passphrase };
                var ok = new Button { Content = Strings.Ok };
                var prompt = new StackPanel { Spacing = 6 };
                prompt.Children.Add(box);
                prompt.Children.Add(ok);
                _list.Children.Insert(0, prompt);
                ok.Click += async (_, _) =>
                {
                    // The prompt is removed before retrying, so another wrong passphrase inserts a
                    // fresh prompt in its place; the same name and bytes are reused without
                    // reading the file again.
                    _list.Children.Remove(prompt);
                    await TryImportAsync(name, data, box.Password);
                };
                box.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                break;
            // Any other result leaves the list unchanged.
            default:
                _message.Text = Strings.KeyUnsupported;
                break;
        }
    }
}
