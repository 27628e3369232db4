namespace OsTerm.Application.Services;

/// <summary>What a save does with a stored secret: keep it, clear it, or replace it with a new value.</summary>
public abstract record SecretUpdate
{
    /// <summary>
    /// The private constructor limits the cases to the three nested records, so a switch over Keep,
    /// Clear and Replace is complete.
    /// </summary>
    private SecretUpdate()
    {
    }

    public sealed record Keep : SecretUpdate
    {
        public static readonly Keep Instance = new();
    }

    public sealed record Clear : SecretUpdate
    {
        public static readonly Clear Instance = new();
    }

    /// <summary>The new secret. <see cref="ToString"/> leaves the value out.</summary>
    public sealed record Replace(string Value) : SecretUpdate
    {
        public override string ToString() => "Replace";
    }
}
