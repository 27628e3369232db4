/*
 * Hosts one terminal session in a grid: the terminal view fills the left column, an optional side
 * panel takes the right, and a status bar and a find bar lie over them. Session events may arrive
 * off the window thread, so each is re-posted to the dispatcher queue captured at construction
 * before UI is touched or the tab's own events are raised. State changes drive the status bar,
 * including prompts answered through dialogs and a reconnect button. Remote clipboard writes are
 * coalesced so only the newest text is copied, and notifications are limited to one per two
 * seconds.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OsTerm.App.Dialogs;
using OsTerm.App.Panels;
using OsTerm.App.Services;
using OsTerm.Application.Sessions;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Localization;
using System.Runtime.InteropServices;
using Windows.UI.Core;

namespace OsTerm.App.Terminal;

/// <summary>One connection: its view, its session and the panel open beside it.</summary>
sealed class TerminalTab : Grid, IDisposable
{
    private readonly AppServices _services;
    private readonly DialogService _dialogs;
    private readonly DesktopServices _desktop;
    private readonly DispatcherQueue _dispatcher;

    private readonly InfoBar _status;
    private readonly Grid _findBar;
    private readonly TextBox _findText;
    private readonly CheckBox _matchCase;
    private readonly TextBlock _findResult;
    private readonly Grid _content;

    private SidePanel? _panel;
    // Latest text a remote program asked to copy. It is written on the reader
    // thread and taken on the window thread, so only the newest one is used.
    private string? _remoteCopy;
    private long _lastNotificationAt;

    private const long NotificationIntervalMs = 2000;

    public TerminalTab(TerminalSession session, AppServices services, DialogService dialogs, DesktopServices desktop)
    {
        _services = services;
        _dialogs = dialogs;
        _desktop = desktop;
        // Taken from the constructing thread, so the tab must be built on the window's UI thread;
        // every session handler below posts back through this queue.
        _dispatcher = DispatcherQueue.GetForCurrentThread();

        Session = session;
        View = new TerminalView(services.Settings.Current);
        View.Attach(Session, Session.Target.FontSize);
        View.MenuCommand += OnMenuCommand;
        View.FindRequested += ShowFind;
        // The returned task is discarded, so opening a link never blocks the view; the view's flag
        // decides whether a confirmation dialog is shown first.
        View.LinkActivated += (uri, confirm) => _ = OpenLinkAsync(uri, confirm);
        View.PasteConfirmation = ConfirmPasteAsync;

        session.TitleChanged += () => _dispatcher.TryEnqueue(() => TitleChanged?.Invoke());
        session.BellRung += () => _dispatcher.TryEnqueue(() => BellRung?.Invoke());
        // The state is read on the raising thread and captured, so the queued handler sees the
        // state that fired this event even if the session moves on before the queue runs.
        session.StateChanged += () =>
        {
            var state = session.State;
            _dispatcher.TryEnqueue(() => OnStateChanged(state));
        };
        // A burst of clipboard requests yields one queued callback, which takes and clears the
        // newest text; a null result means an earlier callback already used it.
        var copy = new Coalesced(_dispatcher, () =>
        {
            var text = Interlocked.Exchange(ref _remoteCopy, null);
            if (text != null)
            {
                OnRemoteCopy(text);
            }
        });
        session.ClipboardWriteRequested += text =>
        {
            // The text is stored before Post, so whichever callback runs next sees this text or a
            // newer one.
            Volatile.Write(ref _remoteCopy, text);
            copy.Post();
        };
        session.NotificationRequested += (heading, body) =>
        {
            // The throttle is checked on the raising thread, so dropped notifications never reach
            // the queue.
            if (TakeNotificationSlot())
            {
                _dispatcher.TryEnqueue(() => NotificationRequested?.Invoke(heading, body));
            }
        };

        // Lies over the top of the content; OnStateChanged rewrites its severity, message and
        // action button.
        _status = new InfoBar
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8),
        };

        // Starts collapsed along the bottom edge; ShowFind makes it visible and HideFind collapses
        // it again.
        _findBar = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(8),
            ColumnSpacing = 6,
        };
        _findText = new TextBox
        {
            PlaceholderText = Strings.FindPlaceholder,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 5, 8, 4),
        };
        _matchCase = new CheckBox { Content = Strings.MatchCase, VerticalAlignment = VerticalAlignment.Center };
        _findResult = new TextBlock
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorTertiaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        BuildFindBar();

        _content = new Grid();
        // The view takes the remaining width; column 1 sizes to whatever side panel SetPanel
        // places there.
        _content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(View, 0);
        _content.Children.Add(View);

        // Children added later draw on top, so the status bar and find bar are added after the
        // content to stay visible over it.
        Children.Add(_content);
        Children.Add(_status);
        Children.Add(_findBar);
    }

    public TerminalSession Session { get; }
    public TerminalView View { get; }

    /// <summary>Does a window of this tab have keyboard focus?</summary>
    public Func<bool> IsForeground { get; set; } = () => true;

    public event System.Action? TitleChanged;
    public event System.Action? BellRung;
    public event System.Action<SessionState>? StateChanged;
    public event System.Action<string, string>? NotificationRequested;
    public event System.Action? CloseRequested;

    /// <summary>
    /// Raises StateChanged first, then drops any reconnect button from an earlier state, so only
    /// Disconnected and Failed show one. Guarded cases precede the unguarded case of the same type;
    /// reversed, they would never match.
    /// </summary>
    private void OnStateChanged(SessionState state)
    {
        StateChanged?.Invoke(state);
        _status.ActionButton = null;

        switch (state)
        {
            case SessionState.Connecting c:
                Show(InfoBarSeverity.Informational, UiText.Format(UiText.Stage(c.Stage), Session.Target.Name));
                break;

            case SessionState.AwaitingUser a:
                Show(InfoBarSeverity.Informational, Strings.WaitingForYou);
                // The dialog is not awaited, so the switch returns while the user answers; the
                // reply reaches the session through AnswerAsync.
                _ = AnswerAsync(a.Request);
                break;

            case SessionState.Connected when Session.Warnings.Count > 0:
                var failures = Session.Warnings.Select(UiText.ForwardFailure);
                // Each failed forward gets its own line under the heading, so two failures give a
                // three-line message.
                Show(InfoBarSeverity.Warning, Strings.ForwardWarning + "\n" + string.Join("\n", failures));
                View.FocusInput();
                break;

            case SessionState.Connected:
                _status.IsOpen = false;
                View.FocusInput();
                break;

            // With ShouldClose set, no status is shown; the owner is asked to close the tab
            // instead.
            case SessionState.Disconnected done when Session.ShouldClose:
                CloseRequested?.Invoke();
                break;

            case SessionState.Disconnected done:
                // ExitCode is a nullable int; with a value the message includes the code,
                // otherwise the plain disconnected text is used.
                var code = done.ExitCode is int exitCode ? UiText.Format(Strings.DisconnectedWithCode, exitCode) : Strings.Disconnected;
                Show(InfoBarSeverity.Informational, code);
                AddReconnect();
                break;

            case SessionState.Failed failed:
                // An empty message adds nothing, so the bar never ends in a blank line.
                var detail = failed.Message.Length > 0 ? "\n" + failed.Message : "";
                Show(InfoBarSeverity.Error, UiText.Failure(failed.Reason) + detail);
                AddReconnect();
                break;

            default:
                _status.IsOpen = false;
                break;
        }
    }

    private void Show(InfoBarSeverity severity, string message)
    {
        _status.Severity = severity;
        _status.Message = message;
        _status.IsOpen = true;
    }

    /// <summary>
    /// Each call builds a new button. It disables itself on the first click, so repeated clicks
    /// during one attempt start a single ConnectAsync; the next Disconnected or Failed state brings
    /// a fresh enabled button.
    /// </summary>
    private void AddReconnect()
    {
        var reconnect = new Button { Content = Strings.Reconnect };
        reconnect.Click += (_, _) =>
        {
            reconnect.IsEnabled = false;
            _ = Session.ConnectAsync();
        };
        _status.ActionButton = reconnect;
    }

    private async Task AnswerAsync(UserRequest request)
    {
        // Whatever the dialog returns is handed to the session as the answer to this request.
        var response = await PromptDialogs.AskAsync(_dialogs, request);
        Session.Answer(response);
    }

    // -- find bar -------------------------------------------------------

    private void BuildFindBar()
    {
        _findBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // One star column for the text box plus five auto columns, matching the six items placed
        // below.
        for (var i = 0; i < 5; i++)
        {
            _findBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        _findText.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Enter searches forward, and Shift+Enter searches backward.
                Find(IsShiftDown());
            }
            else if (e.Key == Windows.System.VirtualKey.Escape)
            {
                HideFind();
            }
        };
        // Every edit calls Session.ResetFind, just as hiding the bar does.
        _findText.TextChanged += (_, _) => Session.ResetFind();

        var previous = new Button { Content = new FontIcon { Glyph = "\uE70E" } };
        ToolTipService.SetToolTip(previous, Strings.FindPrevious);
        previous.Click += (_, _) => Find(backward: true);

        var next = new Button { Content = new FontIcon { Glyph = "\uE70D" } };
        ToolTipService.SetToolTip(next, Strings.FindNext);
        next.Click += (_, _) => Find(backward: false);

        var close = new Button { Content = new SymbolIcon(Symbol.Cancel) };
        ToolTipService.SetToolTip(close, Strings.Close);
        close.Click += (_, _) => HideFind();

        // The array index is the column index, so the text box lands in the star column 0.
        FrameworkElement[] items = [_findText, _matchCase, previous, next, _findResult, close];
        for (var i = 0; i < items.Length; i++)
        {
            Grid.SetColumn(items[i], i);
            _findBar.Children.Add(items[i]);
        }
    }

    /// <summary>Show the bar, prefilled with the current selection if there is one.</summary>
    public void ShowFind()
    {
        _findBar.Visibility = Visibility.Visible;

        var selection = Session.SelectedText;
        // Only a one-line selection of 1 to 199 characters is copied in; a 250-character or
        // multi-line selection leaves the earlier search text.
        if (selection.Length is > 0 and < 200 && !selection.Contains('\n'))
        {
            _findText.Text = selection;
        }

        // Focusing and selecting all lets typing replace the prefilled text at once.
        _findText.Focus(FocusState.Programmatic);
        _findText.SelectAll();
    }

    private void HideFind()
    {
        _findBar.Visibility = Visibility.Collapsed;
        Session.ResetFind();
        View.FocusInput();
    }

    private void Find(bool backward)
    {
        // IsChecked is a nullable bool, so only an explicit true turns on case matching.
        var found = Session.Find(_findText.Text, backward, _matchCase.IsChecked == true);
        // A hit clears any earlier no-match text.
        _findResult.Text = found ? "" : Strings.NoMatches;
    }

    /// <summary>Whether Shift is held right now, asked of the current thread.</summary>
    private static bool IsShiftDown()
    {
        return InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(CoreVirtualKeyStates.Down);
    }

    /// <summary>
    /// _pending is 1 while a callback is queued; Post sets it atomically and enqueues only when it
    /// was 0. The callback clears the flag before running the action, so a Post arriving during the
    /// action queues another run instead of being lost.
    /// </summary>
    private sealed class Coalesced
    {
        private readonly DispatcherQueue _dispatcher;
        private readonly System.Action _action;
        private int _pending;
        public Coalesced(DispatcherQueue dispatcher, System.Action action) { _dispatcher = dispatcher; _action = action; }
        public void Post()
        {
            if (Interlocked.Exchange(ref _pending, 1) != 0) return;
            _dispatcher.TryEnqueue(() => { Volatile.Write(ref _pending, 0); _action(); });
        }
    }

    private void OnMenuCommand(TerminalMenuCommand command)
    {
        switch (command)
        {
            case TerminalMenuCommand.ClearScrollback: Session.ClearScrollback(); break;
            case TerminalMenuCommand.Files: ShowFiles(); break;
            case TerminalMenuCommand.Snippets: ShowSnippets(); break;
            case TerminalMenuCommand.Assistant: ShowAssistant(); break;
        }
    }

    // -- panels ---------------------------------------------------------

    public void ShowFiles()
    {
        // Without file support, a message is shown and the current panel stays as it is.
        if (!Session.SupportsFiles)
        {
            _ = _dialogs.MessageAsync(Strings.Files, Strings.SftpSshOnly);
            return;
        }

        // Choosing a directory types cd with the shell-quoted path and runs it, so paths with
        // spaces reach the shell as one argument.
        SetPanel(new SftpPanel(Session.OpenFilesAsync, Session.WorkingDirectory, _dialogs, _desktop,
            path => _ = Insert("cd " + RemotePath.ShellQuote(path), execute: true)));
    }

    public void ShowSnippets()
    {
        SetPanel(new SnippetPanel(_services.SnippetService, Session.Target.Profile, _dialogs,
            (text, execute) => _ = Insert(text, execute)));
    }

    public void ShowAssistant()
    {
        // Each opening gets a new assistant from the services, seeded with the session's recent
        // text.
        var panel = new AiPanel(_services.NewAssistant(), Session.RecentText,
            (text, execute) => _ = Insert(text, execute));
        SetPanel(panel);
        // Focus is set after SetPanel, once the panel is in the visual tree.
        panel.FocusQuestion();
    }

    /// <summary>
    /// Removes the current panel and disposes it if it is IDisposable before installing the new
    /// one; passing null just closes the panel.
    /// </summary>
    private void SetPanel(SidePanel? panel)
    {
        if (_panel != null)
        {
            _content.Children.Remove(_panel);
            (_panel as IDisposable)?.Dispose();
        }

        _panel = panel;
        if (panel == null)
        {
            return;
        }

        panel.CloseRequested += () =>
        {
            // A close from a panel that has already been replaced must not remove its successor;
            // focus returns to the view in both cases.
            if (ReferenceEquals(_panel, panel))
            {
                SetPanel(null);
            }
            View.FocusInput();
        };

        Grid.SetColumn(panel, 1);
        _content.Children.Add(panel);
    }

    private Task Insert(string text, bool execute) => View.InsertTextAsync(text, execute);

    private void ChangeDirectory(string path)
    {
        _ = Insert("cd " + RemotePath.ShellQuote(path), execute: true);
    }

    private void InsertText(string text, bool execute)
    {
        _ = Insert(text, execute);
    }

    /// <summary>
    /// The compare-exchange lets only one of two racing threads claim the slot. Example: last at
    /// 10,000 ms, a call at 11,500 gives 1,500 &lt; 2,000 and fails; a call at 12,000 passes and
    /// stores 12,000.
    /// </summary>
    private bool TakeNotificationSlot()
    {
        var now = Environment.TickCount64;
        var prior = Interlocked.Read(in _lastNotificationAt);
        return now - prior >= NotificationIntervalMs
            && Interlocked.CompareExchange(ref _lastNotificationAt, now, prior) == prior;
    }

    /// <summary>A remote program asked OSC 52 to set the clipboard.</summary>
    private void OnRemoteCopy(string text)
    {
        // A window the user is not looking at must not rewrite the clipboard.
        if (!IsForeground())
        {
            return;
        }
        // The length shown is in characters, and the bar message appears only while Connected so
        // it does not overwrite a connecting or failure status.
        DesktopServices.CopyText(text);
        if (Session.State is SessionState.Connected)
        {
            Show(InfoBarSeverity.Informational, UiText.Format(Strings.RemoteCopied, text.Length));
        }
    }

    /// <summary>
    /// The line count is newlines plus one: "a\nb\n" reports 3.
    /// </summary>
    private Task<bool> ConfirmPasteAsync(string text) =>
        _dialogs.ConfirmAsync(Strings.PasteConfirmTitle, UiText.Format(Strings.PasteConfirmBody, text.Count(static c => c is '\n') + 1) + "\n\n" + UiText.PastePreview(text), Strings.Paste);

    /// <summary>
    /// The panel is closed and disposed before the view.
    /// </summary>
    public void Dispose()
    {
        SetPanel(null);
        View.Dispose();
    }

    private async Task OpenLinkAsync(string uri, bool confirm)
    {
        // Links that fail IsSafeLink are dropped with no message.
        if (!DesktopServices.IsSafeLink(uri))
        {
            return;
        }

        // Show the host separately from the URI: it is the part a phisher varies.
        var host = new Uri(uri).IdnHost;
        // When confirm is false the link opens directly; declining the dialog stops here.
        if (confirm && !await _dialogs.ConfirmAsync(
            Strings.OpenLinkTitle, uri + "\n\n" + UiText.Format(Strings.LinkHost, host), Strings.Open))
        {
            return;
        }

        await DesktopServices.OpenLinkAsync(new Uri(uri));
    }
}
