using System.Text.RegularExpressions;

namespace OsTerm.Terminal;

/// <summary>Распознавание URI в тексте строки: схемы http, https.</summary>
public static partial class UrlDetection
{
    /// <summary>
    /// Схема + хвост до границы. URI без схемы не распознаётся.
    /// Граница хвоста — пробельные символы, кавычки <c>"</c> и <c>'</c>, угловые скобки <c>&lt;</c> и <c>&gt;</c>,
    /// обратная кавычка, <c>|</c> и <c>│</c> (U+2502).
    /// </summary>
    [GeneratedRegex(@"\bhttps?://[^\s""'<>`|│]+", RegexOptions.CultureInvariant)]
    private static partial Regex UriRegex();
}
