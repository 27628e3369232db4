namespace OsTerm.Core.Model;

/// <summary>
/// A downloadable release of the application, for in-place updates.
/// </summary>
/// <param name="Version">The publicly advertised version.</param>
/// <param name="DownloadUrl">Platform asset location.</param>
public sealed record ReleaseInfo(Version Version, Uri DownloadUrl);
