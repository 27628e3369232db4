/*
 * Hosts a chat sidebar that sends a typed question to an AI assistant, optionally with recent
 * terminal lines, and streams the reply into a growing bubble. A send starts in OnAskKeyDown or
 * OnAskClick and runs AskAsync. AskAsync feeds streamed pieces through ShowAnswer at a throttled
 * rate, then turns commands found in the finished reply into Insert and Run buttons that call back
 * into the terminal. The _running token source is the shared busy flag: it is non-null only while
 * one request is in flight, the send button reads it to act as Stop, and clearing or disposing
 * cancels it.
 */
using OsTerm.App.Services;
using OsTerm.Application.Assistant;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Localization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace OsTerm.App.Panels;

/// <summary>
/// The AI assistant's sidebar.
/// </summary>
internal sealed class AiPanel : SidePanel, IDisposable
{
    private readonly AiAssistant _assistant;
    /// <summary>
    /// Takes a line count (the assistant's ContextLines) and returns that much terminal text; it is
    /// read once per question, before the request starts.
    /// </summary>
    private readonly Func<int, string> _screenText;
    private readonly Action<string, bool> _insert;
    private readonly StackPanel _messages;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _question;
    private readonly CheckBox _includeScreen;
    private readonly TextBlock _notice;
    private readonly Button _send;
    /// <summary>
    /// Doubles as the in-flight marker and the stop handle; AskAsync's finally block always
    /// disposes and nulls it, so a new question can be asked.
    /// </summary>
    private CancellationTokenSource? _running;

    // Assistants write answers word by word; re-laying the whole TextBlock for each
    // word would freeze the UI on long replies, so the display catches up every
    // 50 ms.
    private const int RefreshIntervalMs = 50;

    /// <param name="screenText">Returns the last N lines of the terminal, for "include screen".</param>
    /// <param name="insert">Types a command into the terminal; true runs it.</param>
    public AiPanel(AiAssistant assistant, Func<int, string> screenText, Action<string, bool> insert)
        : base(Strings.AiAssistant)
    {
        _assistant = assistant;
        _screenText = screenText;
        _insert = insert;

        _notice = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8 };
        _messages = new StackPanel { Spacing = 8 };
        _scroll = new ScrollViewer { Content = _messages, Padding = new Thickness(0, 0, 8, 0) };
        _includeScreen = new CheckBox { Content = Strings.AiIncludeScreen, IsChecked = true };
        _question = new TextBox
        {
            PlaceholderText = Strings.AiAskPlaceholder,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 160,
        };
        _question.KeyDown += OnAskKeyDown;
        _send = new Button { Content = Strings.AiSend };
        _send.Click += OnAskClick;
        Button clear = new() { Content = Strings.AiNewConversation };
        clear.Click += OnClearClick;
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        buttons.Children.Add(_send);
        buttons.Children.Add(clear);

        Grid body = new() { Padding = new Thickness(12, 0, 12, 12), RowSpacing = 8 };
        // The order here fixes the grid rows, and the star height below is tied to index 1
        // (_scroll); reordering this array means changing that index too.
        FrameworkElement[] rows = [_notice, _scroll, _includeScreen, _question, buttons];
        for (int i = 0; i < rows.Length; i++)
        {
            // The message list takes the height the fixed rows leave.
            body.RowDefinitions.Add(new RowDefinition { Height = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(rows[i], i);
            body.Children.Add(rows[i]);
        }
        Body = body;
        UpdateNotice();
    }

    public void Dispose()
    {
        // Cancelling first lets a pending AskAsync end through its cancellation path before the
        // assistant it streams from is disposed.
        _running?.Cancel();
        _assistant.Dispose();
    }

    /// <summary>
    /// Moves keyboard focus to the question box so the user can type immediately.
    /// </summary>
    public void FocusQuestion()
    {
        _question.Focus(FocusState.Programmatic);
    }

    private void UpdateNotice()
    {
        // Names the endpoint in view, not just the provider — with a custom base
        // URL the provider is "Custom" and says nothing about where the screen goes.
        AiSettings target = _assistant.Target;
        // For an absolute custom base URL the authority (host plus any non-default port) is shown;
        // an unparsable URL or any built-in provider falls back to the provider's display name.
        string where = target.Provider == AiProviderKind.Custom &&
                       Uri.TryCreate(target.BaseUrl, UriKind.Absolute, out Uri? uri)
            ? uri.Authority
            : UiText.Provider(target.Provider);
        _notice.Text = target.Enabled
            ? UiText.Format(Strings.AiScreenNotice, where)
            : Strings.AiOff;
    }

    /// <summary>
    /// Runs one question-and-answer round; it is started fire-and-forget from the key and click
    /// handlers.
    /// </summary>
    private async Task AskAsync()
    {
        string question = _question.Text.Trim();
        // Blank input or a request already in flight makes this a no-op, so pressing Enter while
        // streaming neither stops nor queues anything.
        if (question.Length == 0 || _running is not null) return;
        // The notice is refreshed on each ask so that settings changed since the panel was built
        // are shown before screen text is sent.
        UpdateNotice();
        // Checked before the question box is cleared, so a setup problem leaves the user's text in
        // place and adds only a note.
        if (_assistant.Problem is not AiSetupProblem.None)
        {
            AddNote(UiText.AiProblem(_assistant.Problem));
            return;
        }
        _question.Text = "";
        AddBubble(Strings.You, question, user: true);

        // The assistant bubble exists from the start so streamed text can grow into it.
        TextBlock answerText = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        int shown = 0;
        StackPanel answerBubble = AddBubble(Strings.AiAssistant, "", user: false, answerText);
        string screen = _includeScreen.IsChecked == true ? _screenText(_assistant.ContextLines) : "";
        System.Text.StringBuilder answer = new();
        _running = new CancellationTokenSource();
        _send.Content = Strings.AiStop;
        try
        {
            // Starting at 0 means the first piece is drawn at once, since TickCount64 counts
            // milliseconds since boot and is far past 50.
            long lastShown = 0;
            await foreach (string piece in _assistant.AskAsync(question, screen, UiText.AnswerLanguage(), _running.Token))
            {
                answer.Append(piece);
                if (Environment.TickCount64 - lastShown >= RefreshIntervalMs)
                {
                    lastShown = Environment.TickCount64;
                    shown = ShowAnswer(answerText, answer, shown);
                }
            }
            // Flushes whatever arrived after the last timed refresh; the return value is no longer
            // needed.
            ShowAnswer(answerText, answer, shown);
            // Commands are extracted only from a reply that streamed to the end; a cancelled or
            // failed reply gets no buttons.
            AddCommandButtons(answerBubble, answer.ToString());
        }
        catch (OperationCanceledException) { }
        catch (AiServiceException failure)
        {
            // Setting Text replaces the streamed inlines, so the partial answer gives way to the
            // error message.
            answerText.Text = UiText.Format(Strings.ErrorDetail, failure.Message);
        }
        finally
        {
            _running.Dispose();
            _running = null;
            _send.Content = Strings.AiSend;
        }
    }

    /// <summary>
    /// Returns the new count of characters already drawn; with shown 10 and 25 characters buffered,
    /// characters 10 to 24 go in as one Run and 25 is returned.
    /// </summary>
    private int ShowAnswer(TextBlock text, System.Text.StringBuilder answer, int shown)
    {
        // Only the words that arrived since the last redraw are appended, not copied
        // and re-laid out whole — that is what keeps long answers off the UI thread.
        if (answer.Length == shown) return shown;
        text.Inlines.Add(new Run { Text = answer.ToString(shown, answer.Length - shown) });
        // Keeps the newest text in view after each append.
        _scroll.ChangeView(null, _scroll.ScrollableHeight, null, disableAnimation: true);
        return answer.Length;
    }

    /// <summary>
    /// When body is supplied it is used as the content and text is ignored; the bubble is returned
    /// so command rows can be appended under the answer later.
    /// </summary>
    private StackPanel AddBubble(string who, string text, bool user, TextBlock? body = null)
    {
        StackPanel bubble = new()
        {
            Spacing = 4,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[
                user ? "AccentFillColorDefaultBrush" : "CardBackgroundFillColorDefaultBrush"],
        };
        bubble.Children.Add(new TextBlock { Text = who, FontWeight = FontWeights.SemiBold, FontSize = 12 });
        body ??= new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        bubble.Children.Add(body);
        _messages.Children.Add(bubble);
        return bubble;
    }

    /// <summary>
    /// Adds a dimmed status line outside any bubble, used for setup problems.
    /// </summary>
    private void AddNote(string text) =>
        _messages.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
        });

    private void AddCommandButtons(StackPanel bubble, string answer)
    {
        // Each extracted command gets its own row with the command text and two buttons; each
        // lambda captures that iteration's command.
        foreach (string command in AiAssistant.ExtractCommands(answer))
        {
            StackPanel row = new() { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(new TextBlock
            {
                Text = command,
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
            StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            Button insert = new();
            insert.Content = Strings.AiInsert;
            // False only types the command into the terminal; the Run button below passes true to
            // execute it.
            insert.Click += (_, _) => _insert(command, false);
            Button run = new();
            run.Content = Strings.AiRun;
            run.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
            run.Click += (_, _) => _insert(command, true);
            actions.Children.Add(insert);
            actions.Children.Add(run);
            row.Children.Add(actions);
            bubble.Children.Add(row);
        }
    }

    private void OnAskKeyDown(object s, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        bool shiftHeld = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
            Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Plain Enter sends; with Shift held the key is not handled, so the multi-line box inserts
        // a newline.
        if (e.Key == Windows.System.VirtualKey.Enter && !shiftHeld)
        {
            // Marking it handled keeps the Enter from also adding a newline to the question being
            // sent.
            e.Handled = true;
            _ = AskAsync();
        }
    }

    private void OnAskClick(object s, RoutedEventArgs e)
    {
        // While a request runs the same button shows Stop, so a click cancels instead of sending.
        if (_running is not null)
        {
            _running.Cancel();
            return;
        }
        _ = AskAsync();
    }

    private void OnClearClick(object s, RoutedEventArgs e)
    {
        // The cancelled request cleans up its own state in AskAsync's finally block; here the
        // assistant's conversation and every bubble and note are dropped.
        _running?.Cancel();
        _assistant.Clear();
        _messages.Children.Clear();
    }
}
