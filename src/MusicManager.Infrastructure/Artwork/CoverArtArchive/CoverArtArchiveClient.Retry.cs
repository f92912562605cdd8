using System.Net;
using System.Text.Json;
using MusicManager.Infrastructure.Artwork.CoverArtArchive.Dtos;
using MusicManager.Infrastructure.Artwork.CoverArtArchive.Exceptions;
using Microsoft.Extensions.Logging;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive;

public partial class CoverArtArchiveClient
{
    /// <summary>
    /// Sendet die Anfrage und wiederholt sie bei Zeitüberschreitung oder transientem Statuscode
    /// bis zu MaxRetries Mal, mit jeweils verdoppelter Wartezeit. Ein 404 bedeutet, dass das
    /// Release kein Cover hat, und ergibt eine Antwort ohne Bilder.
    /// </summary>
    private async Task<CoverArtArchiveResponseDto> ExecuteWithRetryAsync(
        string relativeUrl,
        CancellationToken cancellationToken)
    {
        // attempt counts the retries already made, so up to MaxRetries + 1 requests are sent. With
        // a first delay d, the waits are d, 2d, 4d and so on.
        var attempt = 0;
        var delay = _initialRetryDelay;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A new message for each attempt, because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
            // Added per request only when the client has no User-Agent, so the header is never set
            // twice.
            if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                request.Headers.TryAddWithoutValidation("User-Agent", DefaultUserAgent);
            }

            HttpResponseMessage response;
            try
            {
                response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // HttpClient meldet seinen eigenen Timeout als Abbruch, ohne dass der Aufrufer
                // abgebrochen hat.
                if (attempt >= MaxRetries)
                {
                    throw new CoverArtArchiveTimeoutException(
                        $"Zeitüberschreitung bei der Anfrage an CoverArtArchive ('{relativeUrl}') nach {attempt + 1} Versuchen.", ex);
                }

                _logger?.LogWarning(ex, "CoverArtArchive-Anfrage '{Url}' hat das Zeitlimit überschritten (Versuch {Attempt}), neuer Versuch in {Delay}.", relativeUrl, attempt + 1, delay);
                // The wait observes the token, so the caller's cancellation during a pause ends
                // the loop with OperationCanceledException.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                attempt++;
                delay *= 2;
                continue;
            }
            catch (HttpRequestException ex)
            {
                // Connection failures are not retried.
                throw new CoverArtArchiveException($"CoverArtArchive ist nicht erreichbar: {ex.Message}", ex);
            }

            using (response)
            {
                // Checked before the transient codes, so a 404 is never retried.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return new CoverArtArchiveResponseDto();
                }

                // Once the retries are used up, a transient code falls through to the exception
                // below.
                if (IsTransientStatusCode(response.StatusCode) && attempt < MaxRetries)
                {
                    _logger?.LogWarning("CoverArtArchive antwortete mit HTTP {StatusCode} (Versuch {Attempt}), neuer Versuch in {Delay}.", (int)response.StatusCode, attempt + 1, delay);
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    attempt++;
                    delay *= 2;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new CoverArtArchiveApiException(
                        $"CoverArtArchive antwortete mit HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).",
                        response.StatusCode);
                }

                try
                {
                    await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    // A literal JSON null yields an empty response instead of null.
                    return await JsonSerializer.DeserializeAsync<CoverArtArchiveResponseDto>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false)
                           ?? new CoverArtArchiveResponseDto();
                }
                catch (JsonException ex)
                {
                    throw new CoverArtArchiveException($"Die Antwort von CoverArtArchive konnte nicht gelesen werden: {ex.Message}", ex);
                }
            }
        }
    }
}
