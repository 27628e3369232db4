namespace OsTerm.Core.Model;

/// <summary>The first thing in the AI settings that stops a request.</summary>
public enum AiSetupProblem
{
    None,
    Disabled,
    MissingApiKey,
    MissingModel,
    InvalidBaseUrl,
}
