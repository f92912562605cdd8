namespace MusicManager.Application.Abstractions;

/// <summary>
/// Represents a service responsible for initializing and migrating the local database state.
/// </summary>
public interface IDatabaseInitializer
{
    /// <summary>
    /// Initializes and migrates the database to the latest schema.
    /// </summary>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
