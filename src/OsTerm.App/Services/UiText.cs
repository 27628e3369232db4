/*
 * Maps connection stages, failures, forwarding rules, setup problems and provider kinds onto
 * localized display strings, formats byte sizes, and turns pasted text into a short preview with
 * hidden characters made visible. Each method depends only on its arguments and the current
 * culture or UI culture, and the switches fall back to a generic string for any value they do not
 * list.
 */
using System.Globalization;
using System.Text;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;
using OsTerm.Localization;

namespace OsTerm.App.Services;

/// <summary>
/// Converts domain values into the sentences shown to people.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Applies placeholders to a localized sentence.
    /// </summary>
    public static string Format(string template, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, template, args);

    /// <summary>
    /// Converts a connection stage into progress text.
    /// </summary>
    public static string Stage(ConnectStage stage) => stage switch
    {
        ConnectStage.AwaitingHostKey => Strings.StageVerifyingHostKey,
        ConnectStage.OpeningTerminal => Strings.StageOpeningShell,
        _ => Strings.StageOpeningSocket,
    };

    /// <summary>
    /// Converts a connection failure category into user-facing text.
    /// </summary>
    public static string Failure(FailureReason reason) => reason switch
    {
        FailureReason.HostUnreachable => Strings.FailureHostUnreachable,
        FailureReason.ConnectionRefused => Strings.FailureConnectionRefused,
        FailureReason.Timeout => Strings.FailureTimeout,
        FailureReason.HostKeyRejected => Strings.FailureHostKeyRejected,
        FailureReason.AuthenticationFailed => Strings.FailureAuthFailed,
        FailureReason.PrivateKeyUnreadable => Strings.FailureKeyUnreadable,
        FailureReason.ChannelRefused => Strings.FailureChannelFailed,
        FailureReason.NetworkLost => Strings.FailureNetworkLost,
        FailureReason.Cancelled => Strings.FailureCancelled,
        _ => Strings.FailureUnknown,
    };

    /// <summary>
    /// Formats a byte count using small human-readable units.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.0") + " KB",
        < 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("0.0") + " MB",
        _ => (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB",
    };

    /// <summary>
    /// Renders a failed port-forward rule with its -L/-R/-D flag.
    /// </summary>
    public static string ForwardFailure(PortForwardFailure failure)
    {
        // Any kind other than Remote or Dynamic is shown as -L, giving text such as "-L host:8080
        // — message".
        string flag = failure.Rule.Kind switch
        {
            PortForwardKind.Remote => "-R",
            PortForwardKind.Dynamic => "-D",
            _ => "-L",
        };
        return $"{flag} {failure.Rule.BindHost}:{failure.Rule.BindPort} — {failure.Message}";
    }

    /// <summary>
    /// Shows pasted text before the shell receives it.
    /// </summary>
    public static string PastePreview(string text)
    {
        // Caps the preview at about 1200 characters or 12 line breaks; a tab or code tag is
        // appended whole, so the preview can end a few characters past the cap.
        const int MaximumCharacters = 1200;
        const int MaximumLines = 12;

        StringBuilder preview = new();
        int lines = 0;
        foreach (char character in text)
        {
            // The limit is tested before each character, so the truncation note appears only when
            // text remains; a text whose 12th newline is its last character shows in full.
            if (preview.Length >= MaximumCharacters || lines >= MaximumLines)
            {
                // Counts newlines plus one over the whole input, so a 40-line paste reports 40
                // lines and its full character length, not the shown part.
                int totalLines = text.Count(static value => value is '\n') + 1;
                preview.Append("…\n").Append(Format(Strings.PreviewTruncated, totalLines, text.Length));
                break;
            }
            if (character is '\n')
            {
                preview.Append('\n');
                lines++;
            }
            else if (character is '\r')
            {
                // Carriage returns are dropped so a CRLF pair shows as a single line break.
                continue;
            }
            else if (character is '\t')
            {
                preview.Append("    ");
            }
            else if (character < ' ')
            {
                // Remaining C0 controls are shifted into the control-picture block that starts at
                // the null symbol, so 0x07 becomes the seventh symbol after ␀.
                preview.Append((char)('␀' + character));
            }
            else if (character is '\u007F')
            {
                preview.Append('␡');
            }
            else if ((character is >= '\u0080' and <= '\u009F') ||
                     char.GetUnicodeCategory(character) is UnicodeCategory.Format)
            {
                // C1 controls and format characters such as zero-width or bidi marks would be
                // invisible, so they are written as code tags; U+200B becomes "<U+200B>".
                preview.Append(CultureInfo.InvariantCulture, $"<U+{(int)character:X4}>");
            }
            else
            {
                preview.Append(character);
            }
        }
        return preview.ToString();
    }

    /// <summary>
    /// Names the exact blocker that makes assisted answers unavailable.
    /// </summary>
    public static string AiProblem(AiSetupProblem problem) => problem switch
    {
        AiSetupProblem.MissingApiKey => Strings.AiNeedsKey,
        AiSetupProblem.MissingModel => Strings.AiNeedsModel,
        AiSetupProblem.InvalidBaseUrl => Strings.AiInvalidBaseUrl,
        _ => Strings.AiOff,
    };

    /// <summary>
    /// Converts a provider identifier into its display name.
    /// </summary>
    public static string Provider(AiProviderKind kind) => kind switch
    {
        AiProviderKind.Anthropic => "Claude (Anthropic)",
        AiProviderKind.OpenAi => "ChatGPT (OpenAI)",
        AiProviderKind.Gemini => "Gemini (Google)",
        AiProviderKind.Grok => "Grok (xAI)",
        AiProviderKind.Codex => "Codex (OpenAI)",
        _ => Strings.ProviderCustom,
    };

    /// <summary>
    /// Chooses the answer language from the app's UI culture.
    /// </summary>
    internal static string AnswerLanguage()
    {
        CultureInfo language = CultureInfo.CurrentUICulture;
        // Only the listed languages are named; any other culture, including Traditional Chinese,
        // gets English.
        return language.TwoLetterISOLanguageName switch
        {
            "ko" => "Korean",
            "ja" => "Japanese",
            "zh" when IsSimplifiedChinese(language) => "Simplified Chinese",
            "es" => "Spanish",
            "fr" => "French",
            "de" => "German",
            "ru" => "Russian",
            _ => "English",
        };
    }

    private static bool IsSimplifiedChinese(CultureInfo culture)
    {
        // Walks the parent chain until the invariant culture, whose name is empty, so a culture
        // that has zh-Hans anywhere among its ancestors counts as simplified.
        for (CultureInfo? current = culture; !string.IsNullOrEmpty(current.Name); current = current.Parent)
        {
            if (current.Name == "zh-Hans") return true;
        }
        return false;
    }
}
