namespace OsTerm.Core.Ports;

/// <summary>Who wrote a message of a conversation; the system prompt travels apart.</summary>
public enum AiRole
{
    User,
    Assistant,
}
