using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Services;

/// <summary>
/// Decides whether the release feed's newest version is ahead of the running one; fetching is the feed's.
/// </summary>
public sealed class UpdateChecker
{
    private readonly IReleaseFeed feed;

    public UpdateChecker(IReleaseFeed feed)
    {
        this.feed = feed;
    }

    public async Task<UpdateCheckResult> CheckAsync(Version current, CancellationToken cancellationToken)
    {
        try
        {
            // Only ReleaseFeedException becomes Failed. Any other exception type, cancellation
            // included, reaches the caller.
            var latest = await feed.GetLatestAsync(cancellationToken).ConfigureAwait(false);
            // Both sides are normalized, so a feed "1.2" against a running "1.2.0" is UpToDate,
            // while "1.2.1" is Available.
            return Normalize(latest.Version) > Normalize(current)
                ? new UpdateCheckResult.Available(latest)
                : UpdateCheckResult.UpToDate.Instance;
        }
        catch (ReleaseFeedException ex)
        {
            // Only the message is kept; the exception itself is dropped.
            return new UpdateCheckResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Missing version parts report −1; they count as 0 so that "1.2" and "1.2.0" compare equal.
    /// </summary>
    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}

/// <summary>The settled outcome of one update check. A type hierarchy rather than a flag-plus-version
/// bag: <c>Available</c> *is* the only case that carries a release.</summary>
public abstract record UpdateCheckResult
{
    /// <summary>
    /// The private constructor limits the outcomes to the three nested records.
    /// </summary>
    private UpdateCheckResult()
    {
    }

    /// <summary>A release newer than the running version.</summary>
    public sealed record Available(ReleaseInfo Release) : UpdateCheckResult;

    public sealed record UpToDate : UpdateCheckResult
    {
        public static readonly UpToDate Instance = new();
    }

    /// <summary>Any feed error — reported, never fatal.</summary>
    public sealed record Failed(string Message) : UpdateCheckResult;
}
