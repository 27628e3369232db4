/*
 * Builds the main window in code: a sidebar listing saved connection profiles and local shells,
 * and a workspace holding a strip of tab chips above the selected terminal tab. StartAsync must
 * run after construction. It waits for the content to get a XamlRoot, loops until the store is
 * Open, then fills the sidebar and opens a default shell. Open tabs live in _tabs in the same
 * order as their chips in _tabStrip, and _current marks the selected one. Settings changes are
 * queued onto the UI thread and pushed to every tab. The settings page temporarily replaces the
 * workspace in column 2.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using OsTerm.App.Dialogs;
using OsTerm.App.Services;
using OsTerm.App.Terminal;
using OsTerm.App.Theme;
using OsTerm.Application.Sessions;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Localization;
using OsTerm.Terminal.Input;

namespace OsTerm.App;

/// <summary>
/// Single-window console layout: connection list in a sidebar, terminal tabs in
/// the content area.
/// </summary>
sealed class MainWindow : Window
{
    /// <summary>
    /// Fixed sidebar width. Its grid column is Auto, so this value sets the column's width while
    /// the sidebar is visible.
    /// </summary>
    private const double SidebarWidth = 320;
    /// <summary>
    /// Index into the profile's color-scheme palette used to tint its sidebar icon, so every
    /// palette must have at least five entries.
    /// </summary>
    private const int ProfileIconColorIndex = 4;

    private readonly AppServices _services;
    private readonly DialogService _dialogs;
    private readonly DesktopServices _desktop;
    private readonly OsanTheme _theme;

    private readonly Grid _root;
    private readonly Grid _sidebar;
    private readonly Border _sidebarDivider;
    private readonly Grid _workspace;
    private readonly StackPanel _connectionList;
    private readonly StackPanel _tabStrip;
    private readonly Grid _tabHost;
    private readonly StackPanel _noTabs;
    private readonly Button _sidebarToggle;

    /// <summary>
    /// Entries are added to this list and to _tabStrip together and removed from both together, so
    /// list order matches chip order for Ctrl+Tab cycling and for picking a neighbour after a
    /// close.
    /// </summary>
    private readonly List<TabEntry> _tabs = [];
    /// <summary>
    /// Null when no tab is selected, which happens after the last tab closes.
    /// </summary>
    private TabEntry? _current;
    /// <summary>
    /// Non-null only while the settings page is shown; ShowSettings uses it to avoid adding a
    /// second page.
    /// </summary>
    private SettingsPage? _settingsPage;
    /// <summary>
    /// Reflects window activation and feeds tab foreground checks and the notification rule in
    /// OpenTab.
    /// </summary>
    private bool _active = true;

    public MainWindow(AppServices services)
    {
        _services = services;
        // The lambda looks up XamlRoot each time a dialog is shown, because Content is assigned
        // later in this constructor and has no XamlRoot until it is loaded.
        _dialogs = new DialogService(() => Content?.XamlRoot);
        _desktop = new DesktopServices(this);
        _theme = OsanTheme.Current;

        _root = new Grid();
        _sidebar = new Grid { Width = SidebarWidth };
        _sidebarDivider = new Border { Width = 1 };
        _workspace = new Grid();
        _connectionList = new StackPanel();
        _tabStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        _tabHost = new Grid();
        _noTabs = EmptyState(Icons.Glyph("\uE756", 40, _theme.OnSurfaceVariant), Strings.NoOpenTabs);
        _sidebarToggle = Ui.IconButton("\uE89F", Strings.ToggleSidebar, ToggleSidebar, size: 36);

        Title = "OSTerm";
        _theme.ApplyTitleBar(AppWindow.TitleBar);
        // Opens at 1280 by 800.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 800));
        string icon = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "OSTerm.ico");
        // The window icon is set only when the file is present next to the app.
        if (File.Exists(icon)) AppWindow.SetIcon(icon);

        // The layout is fully built before it is assigned as Content.
        BuildLayout();
        Content = _root;
        // Every activation state except Deactivated counts as active.
        Activated += (_, e) => _active = e.WindowActivationState != WindowActivationState.Deactivated;
        // Closing the window closes every tab, which disposes each tab and its session.
        Closed += (_, _) => CloseAllTabs();
        // TryEnqueue runs ApplySettings on this window's UI thread, whatever thread raises
        // Changed.
        services.Settings.Changed += settings =>
            DispatcherQueue.TryEnqueue(() => ApplySettings(settings));
    }

    // --- startup ----------------------------------------------------------

    public async Task StartAsync()
    {
        while (Content.XamlRoot is null) await Task.Delay(20);

        // The polling above, in 20 ms steps, holds startup until the content is in the visual
        // tree, because the dialogs below need a XamlRoot.
        IVault vault = _services.Vault;
        await vault.OpenAsync();
        // Any state other than Open or Locked is treated as unreadable. Every branch either
        // closes the window or comes back here, so the rest of startup runs only once the store
        // reports Open.
        while (vault.State is not VaultState.Open)
        {
            if (vault.State == VaultState.Locked)
            {
                // The window closes only when unlock returns false and the store is still Locked;
                // otherwise the loop checks the state again.
                if (!await VaultDialogs.UnlockAsync(vault, _dialogs) && vault.State == VaultState.Locked)
                {
                    Close();
                    return;
                }
                continue;
            }
            // Reached for any state that is neither Open nor Locked.
            switch (await VaultDialogs.AskUnreadableAsync(_dialogs))
            {
                case UnreadableChoice.RestoreBackup:
                    // The store is reset before the backup flow runs. If the restore still leaves
                    // the store not Open, the loop asks again.
                    await vault.ResetAsync();
                    await BackupFlow.RestoreAsync(_services, _dialogs, _desktop);
                    break;
                case UnreadableChoice.StartFresh:
                    await vault.ResetAsync();
                    break;
                // Any other choice closes the window and abandons startup.
                default:
                    Close();
                    return;
            }
        }

        // Runs only after the store is Open, so the sidebar can read profiles.
        ReloadSidebar();
        OpenDefaultShell();
    }

    // --- layout -----------------------------------------------------------

    private void BuildLayout()
    {
        _root.Background = _theme.Background;
        // Three columns: sidebar and divider size to content, and the workspace takes the
        // remaining width.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        BuildSidebar();
        _root.Children.Add(_sidebar);

        _sidebarDivider.Background = _theme.OutlineVariant;
        Grid.SetColumn(_sidebarDivider, 1);
        _root.Children.Add(_sidebarDivider);

        BuildWorkspace();
        Grid.SetColumn(_workspace, 2);
        _root.Children.Add(_workspace);
    }

    private void BuildSidebar()
    {
        _sidebar.Background = _theme.Surface;
        // Header row on top; the connection list fills the rest.
        _sidebar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _sidebar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid
        {
            Height = 64,
            Padding = new Thickness(16, 0, 8, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        header.Children.Add(new TextBlock
        {
            Text = "OSTerm",
            FontSize = 22,
            Foreground = _theme.OnSurface,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A new KeyManager is created on each click.
        toolbar.Children.Add(Ui.IconButton("\uE8D7", Strings.ManageKeys,
            () => new KeyManager(_services, _dialogs, _desktop).ShowAsync()));
        toolbar.Children.Add(Ui.IconButton("\uE713", Strings.Settings, ShowSettings));
        Grid.SetColumn(toolbar, 1);
        header.Children.Add(toolbar);
        _sidebar.Children.Add(header);

        // The 88 bottom padding equals the FAB's 56 height plus its 16 margin above and below, so
        // the last row can scroll clear of the button.
        var scroller = new ScrollViewer
        {
            Content = _connectionList,
            Padding = new Thickness(0, 0, 0, 88),
        };
        Grid.SetRow(scroller, 1);
        _sidebar.Children.Add(scroller);

        // The "new connection" FAB stays over the connection list.
        var fab = Ui.Flat(new Button
        {
            Content = Icons.Glyph("\uE710", 22),
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16),
        }, _theme.PrimaryContainer, _theme.PrimaryContainer, _theme.OnPrimaryContainer);
        ToolTipService.SetToolTip(fab, Strings.NewConnection);
        AutomationProperties.SetName(fab, Strings.NewConnection);
        // Passing null opens the editor for a new profile.
        fab.Click += async (_, _) => await EditProfileAsync(null);
        // Placed in the same row as the scroller, the FAB overlaps the list at the bottom right.
        Grid.SetRow(fab, 1);
        _sidebar.Children.Add(fab);
    }

    private void BuildWorkspace()
    {
        _workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var tabBar = new Grid
        {
            Background = _theme.SurfaceContainer,
            Padding = new Thickness(4),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        tabBar.Children.Add(_sidebarToggle);

        // The chip strip scrolls horizontally without a visible bar once chips overflow.
        var scroller = new ScrollViewer
        {
            Content = _tabStrip,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(scroller, 1);
        tabBar.Children.Add(scroller);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // These actions target the selected tab and do nothing when there is none.
        actions.Children.Add(Ui.IconButton(Icons.Sparkle(_theme.OnSurfaceVariant), Strings.AiAssistant, () => CurrentTab?.ShowAssistant(), size: 36));
        actions.Children.Add(Ui.IconButton("\uE8B7", Strings.Files, () => CurrentTab?.ShowFiles(), size: 36));
        actions.Children.Add(Ui.IconButton("\uE945", Strings.Snippets, () => CurrentTab?.ShowSnippets(), size: 36));
        actions.Children.Add(Ui.IconButton("\uE710", Strings.NewTab, OpenDefaultShell, size: 36));
        Grid.SetColumn(actions, 2);
        tabBar.Children.Add(actions);
        _workspace.Children.Add(tabBar);

        Grid.SetRow(_tabHost, 1);
        // The placeholder fills the host until a tab is selected.
        _tabHost.Children.Add(_noTabs);
        _workspace.Children.Add(_tabHost);
    }

    // --- sidebar ----------------------------------------------------------

    private void ToggleSidebar()
    {
        // The sidebar is shown when it is currently not Visible; the divider always follows it.
        bool show = _sidebar.Visibility != Visibility.Visible;
        _sidebar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _sidebarDivider.Visibility = _sidebar.Visibility;
        _sidebarToggle.Content = Icons.Glyph(show ? "\uE89F" : "\uE700", 18);
    }

    /// <summary>
    /// Centered icon and text, with the text wrapping within 360 wide.
    /// </summary>
    private StackPanel EmptyState(UIElement icon, string text) => new()
    {
        Spacing = 12,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Padding = new Thickness(32),
        Children =
        {
            icon,
            new TextBlock
            {
                Text = text,
                Foreground = _theme.OnSurfaceVariant,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 360,
            },
        },
    };

    private void ReloadSidebar()
    {
        // This does nothing until the store is Open. The settings page also calls it.
        if (_services.Vault.State != VaultState.Open) return;
        // The list panel is cleared and rebuilt on every call, so repeated reloads never duplicate
        // rows.
        IReadOnlyList<ConnectionProfile> profiles = _services.ProfileService.List("");
        _connectionList.Children.Clear();

        // With no profiles the message appears, but the local shells section is still added below
        // it.
        if (profiles.Count == 0)
        {
            _connectionList.Children.Add(new TextBlock
            {
                Text = Strings.NoConnections,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _theme.OnSurfaceVariant,
                Margin = new Thickness(16, 8, 16, 8),
            });
        }

        // A header is emitted each time Group changes, ignoring case as List sorts them, so groups
        // that differ only in case share one header. An empty group gets no header.
        string? group = null;
        foreach (ConnectionProfile profile in profiles)
        {
            // Example: groups "Prod", "prod", "Test" give headers "Prod" and "Test". Because group
            // starts null, the first profile always takes this branch, and an empty first group
            // sets group to "" without a header.
            if (!string.Equals(profile.Group, group, StringComparison.CurrentCultureIgnoreCase))
            {
                group = profile.Group;
                if (group.Length > 0) _connectionList.Children.Add(Ui.SectionHeader(group));
            }
            _connectionList.Children.Add(ProfileRow(profile));
            _connectionList.Children.Add(Ui.Divider());
        }

        IReadOnlyList<LocalShell> shells = _services.Shells;
        // With no local shells, neither their header nor any rows are added.
        if (shells.Count == 0) return;
        _connectionList.Children.Add(Ui.SectionHeader(Strings.LocalShells));
        foreach (LocalShell shell in shells)
        {
            var row = ListRow(Icons.Glyph("\uE756", 20, _theme.OnSurfaceVariant), shell.Name, null, null);
            // Each row's handler captures its own shell.
            row.Click += (_, _) => OpenShell(shell);
            _connectionList.Children.Add(row);
            _connectionList.Children.Add(Ui.Divider());
        }
    }

    private Button ProfileRow(ConnectionProfile profile)
    {
        // The scheme's palette entry is a packed RGB value turned into an opaque brush by ToColor.
        var iconBrush = new SolidColorBrush(ToColor(BuiltInSchemes.ById(profile.ColorSchemeId).Palette[ProfileIconColorIndex]));
        // Public-key profiles get a key glyph; every other auth method gets the server icon.
        UIElement icon = profile.Auth is AuthMethod.PublicKey
            ? Icons.Glyph("\uE8D7", 20, iconBrush)
            : Icons.Server(iconBrush);

        var menu = new MenuFlyout();
        menu.Items.Add(MenuItem(Strings.Connect, () => OpenProfile(profile)));
        // The edit dialog runs without being awaited here.
        menu.Items.Add(MenuItem(Strings.Edit, () => _ = EditProfileAsync(profile)));
        menu.Items.Add(MenuItem(Strings.Duplicate, async () =>
        {
            // The copy is saved first, then the sidebar is rebuilt so it appears.
            await _services.ProfileService.DuplicateAsync(profile, Strings.CopySuffix);
            ReloadSidebar();
        }));
        var delete = MenuItem(Strings.Delete, async () =>
        {
            // Cancelling the confirmation leaves the profile untouched.
            if (!await _dialogs.ConfirmAsync(Strings.Delete,
                    UiText.Format(Strings.DeleteConnectionConfirm, profile.Name), Strings.Delete))
                return;
            await _services.ProfileService.DeleteAsync(profile.Id);
            ReloadSidebar();
        });
        delete.Foreground = _theme.Error;
        menu.Items.Add(delete);

        // The same flyout serves the row's "more" button and its right-click context menu.
        var row = ListRow(icon, profile.Name, profile.DisplayTarget, menu);
        row.Click += (_, _) => OpenProfile(profile);
        row.ContextFlyout = menu;
        return row;
    }

    private Button ListRow(UIElement icon, string title, string? subtitle, MenuFlyout? menu)
    {
        // Rows are 40 high for a title only and 56 when a subtitle adds a second line.
        var grid = new Grid { ColumnSpacing = 16, MinHeight = subtitle is null ? 40 : 56 };
        // Fixed 28-wide icon column keeps titles aligned across rows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (icon is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            Foreground = _theme.OnSurface,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (subtitle is not null)
        {
            text.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12,
                FontFamily = OsanTheme.Mono,
                Foreground = _theme.OnSurfaceVariant,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (menu is not null)
        {
            // The helper gets an empty action; the Click handler below opens the menu anchored at
            // the button that was clicked.
            var more = Ui.IconButton(Icons.MoreVertical(18), Strings.More, () => { }, size: 40);
            more.Click += (s, _) => menu.ShowAt((FrameworkElement)s!);
            more.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(more, 2);
            grid.Children.Add(more);
        }

        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(16, 8, 8, 8),
            CornerRadius = new CornerRadius(0),
        };
        return Ui.Flat(button, OsanTheme.Transparent, _theme.SurfaceContainer, _theme.OnSurface);
    }

    /// <summary>
    /// Unpacks 0xRRGGBB with full alpha; for example 0x3366CC gives R 0x33, G 0x66, B 0xCC. The
    /// byte casts drop higher bits.
    /// </summary>
    private static Windows.UI.Color ToColor(uint rgb) =>
        Windows.UI.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// An async lambda passed as the Action runs without being awaited by the click handler.
    /// </summary>
    private static MenuFlyoutItem MenuItem(string text, Action action)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => action();
        return item;
    }

    private async Task EditProfileAsync(ConnectionProfile? profile)
    {
        // The sidebar reloads only when the editor returns a result.
        if (await ProfileEditor.ShowAsync(_services, _dialogs, profile) is not null) ReloadSidebar();
    }

    // --- tabs -------------------------------------------------------------

    private TerminalTab? CurrentTab => _current?.Tab;

    private void OpenDefaultShell()
    {
        IReadOnlyList<LocalShell> shells = _services.Shells;
        string preferred = _services.Settings.Current.DefaultLocalShellId;
        // The shell whose Id matches the setting wins; otherwise the first shell is used; with no
        // shells nothing opens.
        var shell = shells.FirstOrDefault(s => s.Id == preferred) ?? shells.FirstOrDefault();
        if (shell is not null) OpenShell(shell);
    }

    private void OpenShell(LocalShell shell)
        => OpenTab(new LocalShellTarget(shell, _services.ShellHost, () => _services.Settings.Current));

    private void OpenProfile(ConnectionProfile profile)
        => OpenTab(new SshSessionTarget(profile, _services.Ssh));

    private void OpenTab(ISessionTarget target)
    {
        // The session starts from the settings current at open time; later changes arrive through
        // ApplySettings.
        var session = new TerminalSession(target, _services.Settings.Current, _services.Clock);
        var tab = new TerminalTab(session, _services, _dialogs, _desktop);
        var entry = new TabEntry(tab, _theme);
        entry.Title.Text = TabTitle(session);

        // Clicking selects the tab; middle-click acts as close, browser-style.
        entry.Chip.PointerPressed += (_, e) =>
        {
            // A middle press closes the tab; any other press selects it.
            if (e.GetCurrentPoint(entry.Chip).Properties.IsMiddleButtonPressed) CloseTab(entry);
            else Select(entry);
            // Marked handled so the press does not bubble to parent elements.
            e.Handled = true;
        };
        entry.Close.Click += (_, _) => CloseTab(entry);

        // The view hands key combinations to HandleShortcut, which returns true when it consumes
        // one.
        tab.View.GlobalShortcut = HandleShortcut;
        // A tab counts as foreground only while the window is active and it is the selected tab.
        tab.IsForeground = () => _active && ReferenceEquals(_current, entry);
        tab.TitleChanged += () => entry.Title.Text = TabTitle(session);
        tab.StateChanged += entry.SetState;
        tab.CloseRequested += () => CloseTab(entry);
        tab.BellRung += () =>
        {
            // Bells only mark background tabs; Select clears the mark.
            if (!ReferenceEquals(_current, entry)) entry.SetBell(true);
        };
        tab.NotificationRequested += (title, body) =>
        {
            // A desktop notification is shown unless the window is active with this tab selected;
            // an empty title falls back to the session title.
            if (!_active || !ReferenceEquals(_current, entry))
                _desktop.Notify(title.Length > 0 ? title : session.Title, body);
        };
        // Paints the dot for the session's starting state before the chip is shown.
        entry.SetState(session.State);

        // The entry joins the list and the strip before Select so indices and chip order agree.
        _tabs.Add(entry);
        _tabStrip.Children.Add(entry.Chip);
        Select(entry);
        // Connection starts after the tab is shown and is not awaited.
        _ = session.ConnectAsync();
    }

    private static string TabTitle(TerminalSession session)
    {
        string title = session.Title;
        // Example: a title like "C:\Windows\System32\cmd.exe" is a full path ending in .exe, so
        // the target's name is shown instead.
        if (title.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            System.IO.Path.IsPathFullyQualified(title))
            title = session.Target.Name;
        // Titles over 40 characters keep 39 and gain an ellipsis; a 45-character title becomes 40
        // characters.
        return title.Length > 40 ? title[..39] + "…" : title;
    }

    private void Select(TabEntry entry)
    {
        // Selecting the current tab again does nothing, so focus and bell state are left alone.
        if (ReferenceEquals(_current, entry)) return;
        _current?.SetSelected(false);
        _current = entry;
        entry.SetSelected(true);
        entry.SetBell(false);
        // Only the selected tab's element is in the host at any time.
        _tabHost.Children.Clear();
        _tabHost.Children.Add(entry.Tab);
        entry.Chip.StartBringIntoView();
        entry.Tab.View.FocusInput();
    }

    private void CloseTab(TabEntry entry)
    {
        int index = _tabs.IndexOf(entry);
        // An entry not in the list is ignored, so a second close of the same tab is harmless.
        if (index < 0) return;
        _tabs.RemoveAt(index);
        _tabStrip.Children.Remove(entry.Chip);
        entry.Tab.Dispose();
        // The tab is disposed at once; the session's disposal runs without being awaited.
        _ = entry.Tab.Session.DisposeAsync().AsTask();

        // Closing a background tab leaves the selection as it was.
        if (!ReferenceEquals(_current, entry)) return;
        _current = null;
        _tabHost.Children.Clear();
        // Example: closing B from A, B, C (index 1) leaves A, C and selects index Math.Min(1, 1),
        // which is C; closing C at index 2 selects Math.Min(2, 1), which is B.
        if (_tabs.Count > 0) Select(_tabs[Math.Min(index, _tabs.Count - 1)]);
        else _tabHost.Children.Add(_noTabs);
    }

    private void CloseAllTabs()
    {
        // Iterates a copy because CloseTab removes entries from _tabs.
        foreach (TabEntry entry in _tabs.ToList()) CloseTab(entry);
    }

    private bool HandleShortcut(VirtualKey key, KeyModifiers modifiers)
    {
        bool ctrl = modifiers.HasFlag(KeyModifiers.Control);
        bool shift = modifiers.HasFlag(KeyModifiers.Shift);
        // Ctrl+Alt+... stays with the shell.
        if (!ctrl || modifiers.HasFlag(KeyModifiers.Alt)) return false;
        switch (key)
        {
            // Ctrl+Shift+T opens the default shell in a new tab.
            case VirtualKey.T when shift:
                OpenDefaultShell();
                return true;
            case VirtualKey.W when shift:
                // Ctrl+Shift+W closes the selected tab and is consumed even when none is open.
                if (_current is not null) CloseTab(_current);
                return true;
            case VirtualKey.Tab:
                if (_tabs.Count > 1 && _current is not null)
                {
                    int i = _tabs.IndexOf(_current);
                    // Adding Count - 1 steps back one place modulo the count: with 3 tabs,
                    // Ctrl+Shift+Tab from index 0 gives (0 + 2) % 3 = 2, and Ctrl+Tab from index 2
                    // gives 0.
                    Select(_tabs[(i + (shift ? _tabs.Count - 1 : 1)) % _tabs.Count]);
                }
                return true;
            // Ctrl with key code 188 and no Shift opens settings.
            case (VirtualKey)188 when !shift:
                ShowSettings();
                return true;
        }
        // Anything else goes on to the terminal.
        return false;
    }

    // --- settings ---------------------------------------------------------

    private void ShowSettings()
    {
        // Only one settings page can be open at a time.
        if (_settingsPage is not null) return;
        // The page gets callbacks to close itself and to rebuild the sidebar.
        _settingsPage = new SettingsPage(_services, _dialogs, _desktop,
            HideSettings, ReloadSidebar);
        _workspace.Visibility = Visibility.Collapsed;
        // The page takes the workspace's column; the workspace is collapsed rather than removed,
        // so its tab elements stay in place.
        Grid.SetColumn(_settingsPage, 2);
        _root.Children.Add(_settingsPage);
    }

    private void HideSettings()
    {
        if (_settingsPage is null) return;
        _root.Children.Remove(_settingsPage);
        _settingsPage = null;
        _workspace.Visibility = Visibility.Visible;
        // Focus returns to the selected terminal when there is one.
        CurrentTab?.View.FocusInput();
    }

    private void ApplySettings(AppSettings settings)
    {
        // Both the session and its view receive the new settings for every open tab.
        foreach (TabEntry entry in _tabs)
        {
            entry.Tab.Session.ApplySettings(settings);
            entry.Tab.View.ApplySettings(settings);
        }
    }

    // --- tab chips --------------------------------------------------------

    private sealed class TabEntry
    {
        private readonly OsanTheme _theme;
        /// <summary>
        /// Status dot on the chip, colored by Paint.
        /// </summary>
        private readonly Ellipse _dot = new() { Width = 7, Height = 7 };
        private bool _bell;
        /// <summary>
        /// The dot starts in the Idle color until SetState is first called.
        /// </summary>
        private SessionState _state = SessionState.Idle.Instance;

        public TextBlock Title { get; } = new()
        {
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        public TabEntry(TerminalTab tab, OsanTheme theme)
        {
            Tab = tab;
            _theme = theme;
            // The helper gets an empty action; OpenTab wires the Click that closes the tab.
            Close = Ui.IconButton(Icons.Glyph("\uE711", 9), Strings.CloseTab, () => { }, 20);
            Close.CornerRadius = new CornerRadius(4);

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            _dot.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(_dot);
            content.Children.Add(Title);
            content.Children.Add(Close);

            Chip = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 4, 6),
                Background = OsanTheme.Transparent,
            };
        }

        public TerminalTab Tab { get; }
        public Border Chip { get; }
        public Button Close { get; }

        public void SetSelected(bool selected)
        {
            // A selected chip gets a filled background and stronger text color; others are
            // transparent.
            Chip.Background = selected ? _theme.SurfaceContainerHigh : OsanTheme.Transparent;
            Title.Foreground = selected ? _theme.OnSurface : _theme.OnSurfaceVariant;
        }

        public void SetState(SessionState state)
        {
            _state = state;
            Paint();
        }

        public void SetBell(bool ringing)
        {
            _bell = ringing;
            Paint();
        }

        private void Paint()
        {
            // A ringing bell overrides the state color; unmatched states use Outline.
            _dot.Fill = _bell
                ? _theme.Primary
                : _state switch
                {
                    SessionState.Connected => _theme.StateConnected,
                    SessionState.Connecting or SessionState.AwaitingUser => _theme.StateConnecting,
                    SessionState.Failed => _theme.Error,
                    _ => _theme.Outline,
                };
        }
    }
}
