using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Services;
using OsTerm.App.Theme;
using OsTerm.Application.Services;
using OsTerm.Core.Model;
using OsTerm.Localization;

namespace OsTerm.App.Panels;

/// <summary>
/// Saved commands for the tab: the global ones plus those of the tab's connection. A click
/// types the command with its placeholders filled in, and runs it when the snippet says so.
/// </summary>
internal sealed class SnippetPanel : SidePanel
{
    private readonly SnippetService _snippets;
    private readonly ConnectionProfile? _profile;
    private readonly DialogService _dialogs;
    private readonly Action<string, bool> _insert;
    private readonly StackPanel _list = new() { Spacing = 2, Padding = new Thickness(8, 0, 8, 8) };

    public SnippetPanel(SnippetService snippets, ConnectionProfile? profile, DialogService dialogs, Action<string, bool> insert)
        : base(Strings.Snippets)
    {
        _snippets = snippets;
        _profile = profile;
        _dialogs = dialogs;
        _insert = insert;

        Button add = new() { Content = Strings.NewSnippet, Margin = new Thickness(16, 0, 16, 8) };
        add.Click += async (_, _) => await EditAsync(null);
        Grid body = new();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(add);
        ScrollViewer scroll = new() { Content = _list };
        Grid.SetRow(scroll, 1);
        body.Children.Add(scroll);
        Body = body;
        Reload();
    }

    private void Reload()
    {
        _list.Children.Clear();
        var snippets = _snippets.For(_profile?.Id);
        if (snippets.Count == 0)
            _list.Children.Add(new TextBlock { Text = Strings.NoSnippets, TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(8) });
        // The list comes ordered by folder, so a header goes in wherever the folder changes.
        string folder = "";
        foreach (var snippet in snippets)
        {
            if (snippet.Folder.Length > 0 && snippet.Folder != folder)
                _list.Children.Add(new TextBlock { Text = snippet.Folder, FontWeight = FontWeights.SemiBold, Opacity = 0.8, Margin = new Thickness(8, 8, 8, 2) });
            folder = snippet.Folder;
            _list.Children.Add(Row(snippet));
        }
    }

    private Grid Row(Snippet snippet)
    {
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel text = new();
        text.Children.Add(new TextBlock { Text = snippet.Label, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = snippet.Command,
            FontFamily = OsanTheme.Mono,
            FontSize = 12,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
        });
        var theme = OsanTheme.Current;
        Button use = Ui.Flat(new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 6, 8, 6),
        }, OsanTheme.Transparent, theme.SurfaceContainerHigh, theme.OnSurface);
        use.Click += (_, _) =>
        {
            // Placeholders are filled from the tab's connection when the snippet is used, not when saved.
            var input = snippet.ToInput(_profile);
            _insert(input.Text, input.Execute);
        };
        row.Children.Add(use);

        MenuFlyout menu = new();
        MenuFlyoutItem edit = new() { Text = Strings.Edit };
        edit.Click += async (_, _) => await EditAsync(snippet);
        MenuFlyoutItem delete = new() { Text = Strings.Delete };
        delete.Click += async (_, _) =>
        {
            if (!await _dialogs.ConfirmAsync(Strings.Delete, UiText.Format(Strings.DeleteFileConfirm, snippet.Label), Strings.Delete)) return;
            await _snippets.DeleteAsync(snippet.Id);
            Reload();
        };
        menu.Items.Add(edit);
        menu.Items.Add(delete);
        Button more = Ui.IconButton(Icons.MoreVertical(16), Strings.More, () => { }, 32);
        more.Flyout = menu;
        more.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(more, 1);
        row.Children.Add(more);
        return row;
    }

    /// <summary>New when <paramref name="existing"/> is null, else edits it.</summary>
    private async Task EditAsync(Snippet? existing)
    {
        TextBox command = new()
        {
            Header = Strings.SnippetCommand,
            Text = existing?.Command ?? "",
            AcceptsReturn = true,
            FontFamily = OsanTheme.Mono,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
        };
        TextBox label = new() { Header = Strings.Name, Text = existing?.Label ?? "" };
        TextBox folder = new() { Header = Strings.SnippetFolder, Text = existing?.Folder ?? "" };
        CheckBox runNow = new() { Content = Strings.SnippetRunNow, IsChecked = existing?.ExecuteImmediately ?? false };
        // Only a connection tab has a connection to tie the snippet to.
        CheckBox thisOnly = new()
        {
            Content = Strings.SnippetThisConnectionOnly,
            IsChecked = existing?.ProfileId is not null,
            IsEnabled = _profile is not null,
        };
        StackPanel content = new() { Spacing = 10, MinWidth = 400 };
        content.Children.Add(command);
        content.Children.Add(new TextBlock { Text = Strings.SnippetVariables, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7 });
        content.Children.Add(label);
        content.Children.Add(folder);
        content.Children.Add(runNow);
        content.Children.Add(thisOnly);
        ContentDialog dialog = new()
        {
            Title = existing is null ? Strings.NewSnippet : Strings.Edit,
            Content = content,
            PrimaryButtonText = Strings.Save,
            CloseButtonText = Strings.Cancel,
        };
        if (await _dialogs.ShowAsync(dialog) != ContentDialogResult.Primary) return;

        Snippet snippet = (existing ?? new Snippet { Label = "", Command = "" }) with
        {
            Command = command.Text,
            Label = label.Text,
            Folder = folder.Text,
            ExecuteImmediately = runNow.IsChecked == true,
            ProfileId = thisOnly.IsChecked == true ? _profile?.Id ?? existing?.ProfileId : null,
        };
        // A blank command saves nothing; the service says so with null.
        if (await _snippets.SaveAsync(snippet) is not null) Reload();
    }
}
