namespace OsTerm.Terminal.Input;

using System.Linq;
using System.Text;

public static class PasteEncoder
{
    /// <summary>
    /// Wraps text for a paste. Newlines become CR, and control characters are dropped, so a
    /// pasted ESC[201~ cannot end the bracket early.
    /// </summary>
    public static string Encode(string text, bool bracketed)
    {
        // Capacity 12 covers the two six-character bracket markers. Dropped characters only leave
        // slack.
        var sb = new StringBuilder(text.Length + 12);
        if (bracketed)
        {
            sb.Append("\x1b[200~");
        }

        // An index loop rather than foreach, because a CR followed by LF consumes both characters
        // in one step.
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                sb.Append('\r');
                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;                            // CRLF is one newline: the PTY's ONLCR would double it into two commands
                }

                continue;
            }

            // A lone LF also becomes CR, so CR, LF and CRLF each yield exactly one CR.
            if (c == '\n')
            {
                sb.Append('\r');                    // LF is not a key in the Windows console path: RET is what runs it
                continue;
            }

            // Paste smuggling control characters: a *pasted* 0x01 is no Ctrl+A, it is the next
            // keystroke of an editor handed a plant. Tab and newlines are the paste's business;
            // every other C0 and C1 control (U+009B is the 8-bit CSI), DEL, and the bidi
            // controls are dropped.
            if (c == '\t' || (!char.IsControl(c) && !IsBidiControl(c)))
            {
                // Surrogate halves are not controls, so characters outside the BMP pass through as
                // their two code units.
                sb.Append(c);
            }
        }

        // The closing marker is appended after filtering. Pasted ESC bytes were dropped above, so
        // this is the only ESC[201~ in the output.
        if (bracketed)
        {
            sb.Append("\x1b[201~");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Directional marks, embeddings, overrides and isolates — the "Trojan Source" family. They are
    /// invisible and they reorder the displayed text.
    /// </summary>
    public static bool IsBidiControl(char c) => c is '\u061C' or '\u200E' or '\u200F' or '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069';

    /// <summary>
    /// Strips the bidi controls out of the text; text without any is returned as it is.
    /// </summary>
    public static string StripBidiControls(string text)
        => text.Any(IsBidiControl) ? string.Concat(text.Where(c => !IsBidiControl(c))) : text;

    /// <summary>Does this text contain a newline a bracketed paste would execute?</summary>
    public static bool ContainsNewline(string text)
        => text.AsSpan().IndexOfAny('\r', '\n') >= 0;
}
