using System.Text;
using OsTerm.Terminal.Parsing;

namespace OsTerm.Terminal;

public sealed partial class Terminal
{
    /// <summary>
    /// OSC: 0/2 title, 4 palette, 7 working directory, 8 hyperlink, 9 and 777 notifications,
    /// 10/11/12 default colours, 52 clipboard write. Replies are 7-bit and end in ST.
    /// </summary>
    void IVtParserHandler.OscDispatch(ReadOnlySpan<ReadOnlyMemory<byte>> parameters)
    {
        _hasLastCell = false;
        if (parameters.Length == 0 || !TryParseInt(parameters[0].Span, out var command))
        {
            return;
        }

        switch (command)
        {
            case 0:
            case 2:
                SetTitle(JoinFrom(parameters, 1));
                break;
            case 4:
                SetPaletteColors(parameters);
                break;
            case 7:
                ReportWorkingDirectory(JoinFrom(parameters, 1));
                break;
            case 8:
                SetHyperlink(parameters);
                break;
            case 9:
                // ConEmu uses 9;<number>;… for progress and other commands; only free text is a
                // notification.
                if (parameters.Length >= 2 && !TryParseInt(parameters[1].Span, out _))
                {
                    _host.NotificationRequested("", Sanitize(JoinFrom(parameters, 1), MaxNotificationLength));
                }

                break;
            case 777:
                if (parameters.Length >= 3 && parameters[1].Span.SequenceEqual("notify"u8))
                {
                    _host.NotificationRequested(
                        Sanitize(Encoding.UTF8.GetString(parameters[2].Span), MaxNotificationLength),
                        Sanitize(JoinFrom(parameters, 3), MaxNotificationLength));
                }

                break;
            case 10:
            case 11:
            case 12:
                SetDefaultColors(command, parameters);
                break;
            case 52:
                WriteClipboard(parameters);
                break;
        }
    }

    /// <summary>OSC 4 takes <c>index;spec</c> pairs; a spec of <c>?</c> asks for the colour.</summary>
    private void SetPaletteColors(ReadOnlySpan<ReadOnlyMemory<byte>> parameters)
    {
        for (var i = 1; i + 1 < parameters.Length; i += 2)
        {
            if (!TryParseInt(parameters[i].Span, out var index) || index > 255)
            {
                continue;
            }

            var spec = parameters[i + 1].Span;
            if (spec.SequenceEqual("?"u8))
            {
                Reply($"\x1B]4;{index};{FormatColor(Palette[index])}\x1B\\");
            }
            else if (TryParseColor(spec, out var rgb))
            {
                Palette[index] = rgb;
            }
        }
    }

    /// <summary>
    /// OSC 10/11/12 set or query foreground, background and cursor. Like xterm, further specs
    /// move on to the next colour (<c>OSC 10;fg;bg</c>).
    /// </summary>
    private void SetDefaultColors(int command, ReadOnlySpan<ReadOnlyMemory<byte>> parameters)
    {
        for (var i = 1; i < parameters.Length && command <= 12; i++, command++)
        {
            var spec = parameters[i].Span;
            if (spec.SequenceEqual("?"u8))
            {
                var color = command switch { 10 => Palette.Foreground, 11 => Palette.Background, _ => Palette.Cursor };
                Reply($"\x1B]{command};{FormatColor(color)}\x1B\\");
            }
            else if (TryParseColor(spec, out var rgb))
            {
                switch (command)
                {
                    case 10: Palette.Foreground = rgb; break;
                    case 11: Palette.Background = rgb; break;
                    default: Palette.Cursor = rgb; break;
                }
            }
        }
    }

    /// <summary>
    /// OSC 52;selection;base64 writes the clipboard. Reading (<c>?</c>) is never answered, and the
    /// size and permission checks are the host's.
    /// </summary>
    private void WriteClipboard(ReadOnlySpan<ReadOnlyMemory<byte>> parameters)
    {
        if (parameters.Length < 3)
        {
            return;
        }

        var data = Encoding.ASCII.GetString(parameters[2].Span);
        if (data == "?")
        {
            return;
        }

        var bytes = new byte[data.Length * 3 / 4 + 3];
        if (Convert.TryFromBase64String(data, bytes, out var length))
        {
            _host.ClipboardWriteRequested(Encoding.UTF8.GetString(bytes, 0, length));
        }
    }

    /// <summary>
    /// The parser splits an OSC at every <c>;</c>, so text that may hold one (titles, URIs) is
    /// joined back from <paramref name="start"/> on.
    /// </summary>
    private static string JoinFrom(ReadOnlySpan<ReadOnlyMemory<byte>> parameters, int start)
    {
        if (start >= parameters.Length)
        {
            return "";
        }

        var builder = new StringBuilder();
        for (var i = start; i < parameters.Length; i++)
        {
            if (i > start)
            {
                builder.Append(';');
            }

            builder.Append(Encoding.UTF8.GetString(parameters[i].Span));
        }

        return builder.ToString();
    }
}
