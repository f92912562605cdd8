/*
 * Contract to register source providers and pick one for a source string, either by a direct call
 * or by the Try pattern.
 */
namespace MusicManager.Application.Abstractions;

public interface ISourceProviderRegistry
{
    void RegisterProvider(
        ISourceProvider provider);

    ISourceProvider GetProviderFor(
        string source);

    bool TryGetProviderFor(
        string source,
        out ISourceProvider provider);

    IReadOnlyCollection<ISourceProvider> GetAllProviders();
}
