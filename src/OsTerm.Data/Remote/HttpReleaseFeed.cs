using System.Net.Http;
using System.Text.Json;
using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Data.Remote;

/// <summary>
/// Reads the release feed published on the verified release endpoint. Any
/// failure is reported to the caller as a <see cref="ReleaseFeedException"/>.
/// </summary>
public sealed class HttpReleaseFeed : IReleaseFeed
{
    public static readonly Uri FeedUrl = new("https://updates.example/osterm/windows/latest.json");

    // The installer itself may only ever come from this host and path.
    private const string TrustedHost = "updates.example";
    private const string TrustedPathPrefix = "/osterm/";

    /// <summary>
    /// 16 * 1024 = 16384 bytes. A larger body makes the buffered read fail with
    /// HttpRequestException, which is wrapped below.
    /// </summary>
    private const int MaxResponseBytes = 16 * 1024;

    private readonly Uri _feedUrl;

    /// <summary>The App keeps <see cref="FeedUrl"/>; another address reads a feed served elsewhere.</summary>
    public HttpReleaseFeed(Uri? feedUrl = null)
    {
        _feedUrl = feedUrl ?? FeedUrl;
    }

    public async Task<ReleaseInfo> GetLatestAsync(CancellationToken cancellationToken)
    {
        ReleaseDto? dto;
        try
        {
            // A 15 s timeout surfaces as TaskCanceledException.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = MaxResponseBytes };
            using var response = await http
                .GetAsync(_feedUrl, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            dto = JsonSerializer.Deserialize<ReleaseDto>(body, FeedJson.Default.ReleaseDto);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Transport, timeout and JSON failures become ReleaseFeedException, keeping the
            // original as the inner exception.
            throw new ReleaseFeedException(ex.Message, ex);
        }

        return Parse(dto);
    }

    internal static ReleaseInfo Parse(ReleaseDto? dto)
    {
        // A JSON body of null deserializes to null.
        if (dto is null) throw new ReleaseFeedException("Empty release feed.");

        // Version.TryParse needs two to four numeric parts, as in "1.4.2". "v1.4" fails.
        if (!Version.TryParse(dto.Version, out var version))
            throw new ReleaseFeedException("Invalid version in release feed.");

        // Anything but plain https to the trusted host is treated as an attack
        // and discarded entirely.
        if (!Uri.TryCreate(dto.Url, UriKind.Absolute, out var downloadUrl)
            || downloadUrl.Scheme != Uri.UriSchemeHttps
            || !downloadUrl.IsDefaultPort
            || !string.Equals(downloadUrl.Host, TrustedHost, StringComparison.OrdinalIgnoreCase)
            || !downloadUrl.AbsolutePath.StartsWith(TrustedPathPrefix, StringComparison.Ordinal))
            throw new ReleaseFeedException("Untrusted download address in release feed.");

        return new ReleaseInfo(version, downloadUrl);
    }
}

internal sealed class ReleaseDto
{
    /// <summary>
    /// Missing fields stay empty, so parsing rejects them instead of meeting null.
    /// </summary>
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
}
