namespace OsTerm.Core.Model;

/// <summary>
/// Provider configuration for AI command completion. Immutable, follows the same pattern as
/// <see cref="AppSettings"/>.
/// <para>The API key is not stored here: <see cref="ApiKeyRef"/> only names the credential.</para>
/// </summary>
public sealed record AiSettings
{
    /// <summary>
    /// How many trailing remote scrollback lines are sent as context by default.
    /// </summary>
    public const int DefaultContextLines = 200;

    /// <summary>The largest <see cref="ContextLines"/> the settings dialog offers.</summary>
    public const int MaxContextLines = 2000;

    /// <summary>
    /// Whether AI completion is on. Defaults to <c>false</c>.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Which provider the client speaks to. <see cref="AiProviderKind.Custom"/> talks to whatever
    /// <see cref="BaseUrl"/> points at.
    /// </summary>
    public AiProviderKind Provider { get; init; }

    /// <summary>
    /// The model to ask. May be left empty for <see cref="AiProviderKind.Codex"/>, which picks its
    /// own.
    /// </summary>
    public string Model { get; init; } = "";

    /// <summary>
    /// The API base URL for a custom endpoint.
    /// <para>
    /// Plain <c>http://</c> is allowed only to a <see cref="Uri.IsLoopback">loopback</see> host —
    /// see <see cref="IsAcceptableBaseUrl"/>.
    /// </para>
    /// </summary>
    public string BaseUrl { get; init; } = "";

    /// <summary>
    /// The name of the stored credential holding the API key, never the key itself.
    /// </summary>
    public string ApiKeyRef { get; init; } = "";

    /// <summary>
    /// How many trailing remote scrollback lines a completion request sends as context. Zero
    /// sends no terminal context at all.
    /// <para><c>0 to MaxContextLines</c>, <c>DefaultContextLines</c> by default.</para>
    /// </summary>
    public int ContextLines { get; init; } = DefaultContextLines;

    /// <summary>
    /// Returns a copy with the model and base URL trimmed and <see cref="ContextLines"/> clamped
    /// into range. <see cref="ApiKeyRef"/> is deliberately left alone — it is a credential name
    /// looked up by exact match.
    /// </summary>
    public AiSettings Sanitized() => this with
    {
        Model = Model.Trim(),
        BaseUrl = BaseUrl.Trim(),
        ContextLines = Math.Clamp(ContextLines, 0, MaxContextLines),
    };

    /// <summary>
    /// Names the first problem that would stop a completion request from being sent, or
    /// <see cref="AiSetupProblem.None"/>.
    /// </summary>
    public AiSetupProblem Check(bool hasApiKey)
    {
        // The checks run in a fixed order and only the first failure is reported. Disabled comes
        // first, so a switched-off configuration reports only that, even when its key, URL and
        // model are also missing.
        if (!Enabled)
        {
            return AiSetupProblem.Disabled;
        }

        // A custom provider has its URL checked but never its key. Every other provider needs a
        // key, and its BaseUrl is not looked at.
        if (Provider == AiProviderKind.Custom)
        {
            // A local model server may need no authentication at all, so a missing key here is
            // not a problem to report.
            if (!IsAcceptableBaseUrl(BaseUrl))
            {
                return AiSetupProblem.InvalidBaseUrl;
            }
        }
        else if (!hasApiKey)
        {
            return AiSetupProblem.MissingApiKey;
        }

        // Codex chooses its own default model when this is left blank.
        if (Provider != AiProviderKind.Codex && Model.Length is 0)
        {
            // This tests for length zero only. A model of just spaces counts as set unless
            // Sanitized has trimmed it first, so check a sanitized value.
            return AiSetupProblem.MissingModel;
        }

        return AiSetupProblem.None;
    }

    /// <summary>
    /// Any absolute https URL passes. Plain http passes only for a loopback host such as localhost,
    /// a 127.x address or ::1. Plain http to any other host, every other scheme, and relative or
    /// unparsable strings all fail. Uri reports the scheme in lower case, so an upper-case HTTPS
    /// prefix still matches.
    /// </summary>
    public static bool IsAcceptableBaseUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
}
