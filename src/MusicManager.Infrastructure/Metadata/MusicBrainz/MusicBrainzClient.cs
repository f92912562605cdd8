using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MusicManager.Infrastructure.Metadata.MusicBrainz.Dtos;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz;

/// <summary>
/// Provides methods for retrieving music metadata from the MusicBrainz web service using HTTP requests.
/// </summary>
/// <remarks>MusicBrainzClient is typically used to search for recordings by various query parameters, such as
/// track title, artist, album, or a combination thereof, and to retrieve detailed metadata including release and
/// artist information. The client manages HTTP requests and parses responses into strongly-typed DTOs. It is
/// recommended to reuse a single instance of MusicBrainzClient throughout the application's lifecycle to manage HTTP
/// resources efficiently.</remarks>
public class MusicBrainzClient
{
    private const string DefaultBaseUrl = "https://musicbrainz.org/ws/2/";
    private const string DefaultUserAgent = "MusicManager/0.1.0 (local desktop application)";
    /// <summary>
    /// Two retries means at most three requests per call.
    /// </summary>
    private const int MaxRetries = 2;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;
    private readonly MusicBrainzRateLimiter _rateLimiter;
    private readonly TimeSpan _initialRetryDelay;
    private readonly ILogger<MusicBrainzClient>? _logger;

    public MusicBrainzClient(
        HttpClient httpClient,
        MusicBrainzRateLimiter? rateLimiter = null,
        ILogger<MusicBrainzClient>? logger = null,
        TimeSpan? initialRetryDelay = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // A limiter made here is used by this instance alone, so separate clients built without
        // one are not throttled against each other.
        _rateLimiter = rateLimiter ?? new MusicBrainzRateLimiter();
        _logger = logger;
        _initialRetryDelay = initialRetryDelay ?? TimeSpan.FromMilliseconds(500);
        // A caller-supplied base address is kept; relative URLs below depend on it ending in a
        // slash.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri(DefaultBaseUrl);
        }
    }

    /// <summary>
    /// Searches for recordings that match the specified query string.
    /// </summary>
    /// <param name="query">The search string used to find recordings. Cannot be null or empty. Typically includes artist, recording title, or
    /// other relevant identifiers.</param>
    /// <param name="limit">The maximum number of recording results to return. Must be greater than zero. The default is 25.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a response object with the list of
    /// recordings matching the query, subject to the specified limit.</returns>
    internal virtual async Task<MusicBrainzRecordingSearchResponseDto> SearchRecordingsAsync(
        string query,
        int limit = 25,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);

        // The query is escaped for the URL only; search syntax inside it is passed to the service
        // as written.
        string escapedQuery = Uri.EscapeDataString(query);
        string relativeUrl = $"recording/?query={escapedQuery}&fmt=json&limit={limit}";

        return await ExecuteWithRetryAsync<MusicBrainzRecordingSearchResponseDto>(relativeUrl, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<T> ExecuteWithRetryAsync<T>(string relativeUrl, CancellationToken cancellationToken)
    {
        int attempt = 0;
        TimeSpan backoff = _initialRetryDelay;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The limiter is awaited before every attempt, retries included, so retries also obey
            // the request rate.
            await _rateLimiter.WaitAsync(cancellationToken).ConfigureAwait(false);

            using HttpRequestMessage request = new(HttpMethod.Get, relativeUrl);
            // Added on each request because a request message can only be sent once and is rebuilt
            // per attempt.
            request.Headers.Add("User-Agent", DefaultUserAgent);

            HttpResponseMessage response;

            try
            {
                response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Network errors retry until MaxRetries is reached; with a 500 ms start the delays
                // are 500 ms, then 1000 ms.
                if (attempt >= MaxRetries)
                {
                    throw;
                }

                _logger?.LogWarning(ex, "MusicBrainz request failed (attempt {Attempt}), retrying after {Delay}.", attempt + 1, backoff);
                await Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
                attempt++;
                backoff = TimeSpan.FromMilliseconds(backoff.TotalMilliseconds * 2);
                continue;
            }

            // Non-transient responses are final: errors such as 404 or 400 throw at once, and
            // successes are deserialized.
            if (!IsTransientStatusCode(response.StatusCode))
            {
                using HttpResponseMessage finalResponse = response;

                if (!finalResponse.IsSuccessStatusCode)
                {
                    finalResponse.EnsureSuccessStatusCode();
                }

                using Stream stream = await finalResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                T? result = await JsonSerializer.DeserializeAsync<T>(stream, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);

                // A JSON literal null body counts as a failure rather than returning null to the
                // caller.
                if (result is null)
                {
                    throw new InvalidOperationException("MusicBrainz response was empty or could not be deserialized.");
                }

                return result;
            }

            using HttpResponseMessage transientResponse = response;

            // On the last attempt a transient status throws HttpRequestException instead of
            // waiting again.
            if (attempt >= MaxRetries)
            {
                transientResponse.EnsureSuccessStatusCode();
            }

            string? body = null;

            // The body is read only to enrich the warning log; a failure here must not replace the
            // retry.
            try
            {
                body = await transientResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Ignore secondary read errors while preparing diagnostics.
            }

            string details = string.IsNullOrWhiteSpace(body)
                ? $"HTTP {(int)transientResponse.StatusCode} ({transientResponse.ReasonPhrase})."
                : $"HTTP {(int)transientResponse.StatusCode} ({transientResponse.ReasonPhrase}): {body}";

            _logger?.LogWarning(
                "MusicBrainz returned transient status (attempt {Attempt}), retrying after {Delay}. Details: {Details}",
                attempt + 1,
                backoff,
                details);

            await Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
            attempt++;
            // Backoff doubles after each retry and is not capped or randomized.
            backoff = TimeSpan.FromMilliseconds(backoff.TotalMilliseconds * 2);
        }
    }

    /// <summary>
    /// Rate limiting (429) and gateway or availability errors (502, 503, 504) are retried; 500 is
    /// not.
    /// </summary>
    private static bool IsTransientStatusCode(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.TooManyRequests
               || statusCode == HttpStatusCode.BadGateway
               || statusCode == HttpStatusCode.ServiceUnavailable
               || statusCode == HttpStatusCode.GatewayTimeout;
    }
}
