using System.Net;
using System.Text.Json;
using MusicManager.Infrastructure.Artwork.CoverArtArchive.Dtos;
using MusicManager.Infrastructure.Artwork.CoverArtArchive.Exceptions;
using Microsoft.Extensions.Logging;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive;

/// <summary>
/// HTTP-Client für die CoverArtArchive-API.
/// </summary>
public partial class CoverArtArchiveClient
{
    private const string DefaultBaseUrl = "https://coverartarchive.org/";
    private const string DefaultUserAgent = "MusicManager/0.1.0 (local desktop application)";
    /// <summary>
    /// Counts retries, not attempts: one initial request plus two retries gives the three attempts
    /// in the summary.
    /// </summary>
    private const int MaxRetries = 2;

    private readonly HttpClient _httpClient;
    private readonly TimeSpan _initialRetryDelay;
    private readonly ILogger<CoverArtArchiveClient>? _logger;

    public CoverArtArchiveClient(
        HttpClient httpClient,
        ILogger<CoverArtArchiveClient>? logger = null,
        TimeSpan? initialRetryDelay = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger;
        // Default 500 ms initial delay before the first retry; tests can pass a shorter span.
        _initialRetryDelay = initialRetryDelay ?? TimeSpan.FromMilliseconds(500);

        // Only fills in a missing base address; a preconfigured one is kept, and relative URLs
        // like "release/{id}" resolve against it.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri(DefaultBaseUrl);
        }
    }

    /// <summary>
    /// Ruft verfügbare Artwork-Bilder für ein Release von CoverArtArchive ab.
    /// Implementiert Timeout-Handling und Retries (max. 3 Versuche) für
    /// transiente Fehler wie Timeouts, 429 (RateLimited) oder 502/503/504.
    /// </summary>
    /// <param name="releaseId">MusicBrainz Release-ID.</param>
    /// <param name="cancellationToken">Cancellation Token.</param>
    /// <returns>Eine <see cref="CoverArtArchiveResponseDto"/>-Instanz mit den Bildern.</returns>
    /// <exception cref="ArgumentException">Wenn die Release-ID leer ist.</exception>
    /// <exception cref="CoverArtArchiveTimeoutException">Bei Zeitüberschreitung des Requests oder nach Retries.</exception>
    /// <exception cref="CoverArtArchiveApiException">Bei API-Fehlern.</exception>
    /// <exception cref="CoverArtArchiveException">Bei sonstigen unerwarteten Fehlern.</exception>
    internal virtual async Task<CoverArtArchiveResponseDto> GetReleaseImagesAsync(
        string releaseId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseId, nameof(releaseId));

        // The ID is escaped so slashes or query characters in it cannot change the request path.
        var relativeUrl = $"release/{Uri.EscapeDataString(releaseId)}";

        return await ExecuteWithRetryAsync(relativeUrl, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only 429, 502, 503 and 504 count as retryable; other error codes such as 404 are not in this
    /// set.
    /// </summary>
    private static bool IsTransientStatusCode(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.TooManyRequests ||
               statusCode == HttpStatusCode.BadGateway ||
               statusCode == HttpStatusCode.ServiceUnavailable ||
               statusCode == HttpStatusCode.GatewayTimeout;
    }

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
