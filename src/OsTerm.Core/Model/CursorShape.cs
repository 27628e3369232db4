namespace OsTerm.Core.Model;

/// <summary>How the terminal cursor is drawn. Block is 0: the default of the settings and of the stored value.</summary>
public enum CursorShape
{
    Block = 0,
    Underline,
    Bar,
}
