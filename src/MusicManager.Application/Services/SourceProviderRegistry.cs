using System;
using System.Collections.Generic;
using MusicManager.Application.Abstractions;

namespace MusicManager.Application.Services;

/// <summary>
/// Stellt eine thread-sichere Registry zur Verwaltung von Source Providers bereit.
/// </summary>
public sealed class SourceProviderRegistry : ISourceProviderRegistry
{
    private readonly List<ISourceProvider> _providers = new();
    private readonly object _lock = new();

    /// <summary>
    /// Erstellt eine neue Instanz von <see cref="SourceProviderRegistry"/>.
    /// </summary>
    /// <param name="initialProviders">Optionale Liste initialer Source Providers.</param>
    public SourceProviderRegistry(IEnumerable<ISourceProvider>? initialProviders = null)
    {
        // Initial providers go through RegisterProvider, so duplicate IDs in the list resolve the
        // same way as later registrations: the last one wins.
        if (initialProviders != null)
        {
            foreach (var provider in initialProviders)
            {
                RegisterProvider(provider);
            }
        }
    }

    /// <inheritdoc />
    public void RegisterProvider(ISourceProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider, nameof(provider));

        // Remove, add and sort happen under one lock, so readers never see a duplicate ID or a
        // list that is out of order.
        lock (_lock)
        {
            // Entferne gleichnamige Provider-IDs, wenn vorhanden
            _providers.RemoveAll(p => p.ProviderId == provider.ProviderId);
            _providers.Add(provider);

            // Sortiere absteigend nach Priorität
            _providers.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        }
    }

    /// <inheritdoc />
    public ISourceProvider GetProviderFor(string source)
    {
        // A blank source, a source nothing handles, and providers that all threw end up in the
        // same exception.
        if (TryGetProviderFor(source, out var provider) && provider != null)
        {
            return provider;
        }

        throw new InvalidOperationException($"No registered source provider can handle the source: '{source}'.");
    }

    /// <inheritdoc />
    public bool TryGetProviderFor(string source, out ISourceProvider? provider)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            provider = null;
            return false;
        }

        // CanHandle runs while the lock is held, so a slow provider blocks registration and other
        // lookups.
        lock (_lock)
        {
            foreach (var candidate in _providers)
            {
                try
                {
                    if (candidate.CanHandle(source))
                    {
                        provider = candidate;
                        return true;
                    }
                }
                catch
                {
                    // Wenn der Provider wirft (z. B. Uri-Parsing fehlschlägt), ignoriere diesen Provider und mache mit anderen weiter.
                }
            }
        }

        provider = null;
        return false;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<ISourceProvider> GetAllProviders()
    {
        lock (_lock)
        {
            // A copy is returned so callers can enumerate it outside the lock while registrations
            // continue.
            return _providers.ToArray();
        }
    }
}
