using System;
using System.Collections.Generic;

namespace OsTerm.Terminal;

/// <summary>
/// Интернирование URI обнаруженных ссылок: строка хранится единожды, в ячейке —
/// ushort-handle (0 = ссылки нет). Лимиты: длина URI — 2 КиБ, суммарно — 4 МиБ.
/// </summary>
internal sealed class LinkRegistry
{
    public const int MaxUriLength = 2048;
    public const int MaxTotalChars = 4 * 1024 * 1024;

    private readonly Dictionary<string, ushort> _ids = new(StringComparer.Ordinal);
    private readonly List<string> _uris = new() { string.Empty }; // индекс 0 — «ссылки нет»
    private long _totalChars;

    /// <summary>Возвращает handle URI; 0 — зарегистрировать нельзя (лимит).</summary>
    public ushort Register(string uri)
    {
        if (uri.Length > MaxUriLength)
            return 0;
        if (_ids.TryGetValue(uri, out var id))
            return id;
        if (_uris.Count > ushort.MaxValue || _totalChars + uri.Length > MaxTotalChars)
            return 0;
        id = (ushort)_uris.Count;
        _uris.Add(uri);
        _totalChars += uri.Length;
        _ids[uri] = id;
        return id;
    }

    /// <summary>Возвращает URI по handle; для 0 или неизвестного handle — null.</summary>
    public string? Get(ushort id) => id != 0 && id < _uris.Count ? _uris[id] : null;

    /// <summary>Сбрасывает реестр; handle 0 по-прежнему означает «ссылки нет».</summary>
    public void Clear()
    {
        _ids.Clear();
        _uris.RemoveRange(1, _uris.Count - 1);
        _totalChars = 0;
    }
}
