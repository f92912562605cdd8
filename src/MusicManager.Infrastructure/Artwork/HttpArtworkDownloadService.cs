using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using MusicManager.Application.Abstractions;
using MusicManager.Domain.ValueObjects;
using MusicManager.Infrastructure.Artwork.Exceptions;
using Microsoft.Extensions.Logging;

namespace MusicManager.Infrastructure.Artwork;

/// <summary>
/// Lädt Artwork über HTTP herunter und speichert die Bytes in einer echten
/// <see cref="ArtworkData"/>-Instanz.
/// </summary>
public sealed class HttpArtworkDownloadService : IArtworkDownloadService
{
    private const string DefaultUserAgent = "MusicManager/0.1.0 (local desktop application)";

    private readonly HttpClient _httpClient;
    private readonly IArtworkCache _cache;
    private readonly ILogger<HttpArtworkDownloadService>? _logger;

    /// <summary>
    /// Without an injected cache each instance gets its own in-memory cache, so cached artwork is
    /// not shared between instances.
    /// </summary>
    public HttpArtworkDownloadService(
        HttpClient httpClient,
        IArtworkCache? cache = null,
        ILogger<HttpArtworkDownloadService>? logger = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _cache = cache ?? new InMemoryArtworkCache();
        _logger = logger;
    }

    /// <summary>
    /// Lädt die Artwork-Datei von der angegebenen URL herunter, speichert sie
    /// in <see cref="ArtworkData.Data"/> und gibt eine <see cref="ArtworkData"/>-Instanz zurück.
    /// </summary>
    /// <param name="imageUrl">Absolute URL des herunterzuladenden Artworks.</param>
    /// <param name="description">Optionale Beschreibung des Artworks.</param>
    /// <param name="cancellationToken">Cancellation Token.</param>
    /// <returns>Die heruntergeladene <see cref="ArtworkData"/>-Instanz.</returns>
    /// <exception cref="ArgumentException">Wenn die URL leer ist.</exception>
    /// <exception cref="ArtworkDownloadTimeoutException">Wenn der Download wegen Zeitüberschreitung fehlschlägt.</exception>
    /// <exception cref="HttpRequestException">Wenn der HTTP-Download fehlschlägt.</exception>
    public async Task<ArtworkData> DownloadArtworkAsync(
        string imageUrl,
        string? description = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageUrl, nameof(imageUrl));

        // --- 0. Check in-memory cache first ------------------------------
        if (_cache.TryGetValue(imageUrl, out var cachedData) && cachedData != null)
        {
            _logger?.LogDebug("Artwork für URL '{ImageUrl}' aus Cache geladen.", imageUrl);
            return cachedData;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, imageUrl);

        // Designierter lokaler User-Agent
        if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0 &&
            request.Headers.UserAgent.Count == 0)
        {
            request.Headers.TryAddWithoutValidation("User-Agent", DefaultUserAgent);
        }

        try
        {
            // ResponseHeadersRead lets the status check run before the body is buffered; a failing
            // status throws HttpRequestException and nothing is cached.
            using var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            // --- 1. Download the image bytes ---------------------------------
            var imageBytes = await response.Content
                .ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            // The server's Content-Type wins; the URL extension is only a fallback, and the type
            // may still be null if both are unknown.
            var mimeType = response.Content.Headers.ContentType?.MediaType
                           ?? GuessMimeTypeFromUrl(imageUrl);

            // --- 2. Store bytes ---
            var artworkData = new ArtworkData(imageBytes, mimeType, description);

            // --- 3. Save to cache ---
            _cache.Set(imageUrl, artworkData);

            return artworkData;
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger?.LogWarning(ex, "Download von Artwork für URL '{ImageUrl}' ist wegen Zeitüberschreitung fehlgeschlagen.", imageUrl);
            throw new ArtworkDownloadTimeoutException($"Artwork download from '{imageUrl}' timed out.", ex);
        }
    }

    /// <summary>
    /// Tries to infer an image MIME type from the URL's file extension.
    /// Query strings and fragments are stripped first. Returns null for
    /// unknown or missing extensions.
    /// </summary>
    private static string? GuessMimeTypeFromUrl(string imageUrl)
    {
        // Use a parsed URL first; fall back to a manual split for strings
        // that are not RFC 3986-compliant (e.g. spaces not percent-encoded).
        string pathPart;
        if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri))
        {
            // Uri.AbsolutePath is already stripped of query string and fragment.
            pathPart = uri.AbsolutePath;
        }
        else
        {
            // Strip anything after '?' or '#' manually.
            var noQuery = imageUrl;
            var cutIdx = noQuery.IndexOfAny(['?', '#']);
            if (cutIdx >= 0) noQuery = noQuery[..cutIdx];
            pathPart = noQuery;
        }

        string extension;
        try
        {
            extension = Path.GetExtension(pathPart);
        }
        catch (ArgumentException)
        {
            // Path contains invalid filename characters (e.g. spaces) – fall
            // back to a simple last-dot search.
            var lastDot = pathPart.LastIndexOf('.');
            // Example: "/covers/my front.JPG" yields ".JPG", which the lower-casing below maps to
            // image/jpeg; no dot yields an empty extension and null.
            extension = lastDot < 0 ? string.Empty : pathPart[lastDot..];
        }

        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            _ => null
        };
    }
}
