/*
 * Prepares the SQLite database at startup. It first creates the folder named in the configured
 * path, then opens a context from the factory and lets Entity Framework create the database and
 * schema. Any failure except cancellation is logged with the path and rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MusicManager.Application.Abstractions;

namespace MusicManager.Infrastructure.Persistence;

/// <summary>
/// Ensures the SQLite database file and schema exist on startup.
/// </summary>
public sealed class SqliteDatabaseInitializer : IDatabaseInitializer
{
    private readonly IDbContextFactory<MusicManagerDbContext> _contextFactory;
    private readonly DatabaseOptions _options;
    private readonly ILogger<SqliteDatabaseInitializer> _logger;

    public SqliteDatabaseInitializer(
        IDbContextFactory<MusicManagerDbContext> contextFactory,
        DatabaseOptions? options = null,
        ILogger<SqliteDatabaseInitializer>? logger = null)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        // With no options supplied the default path under local application data is used; a null
        // logger becomes a no-op logger so the logging calls need no null checks.
        _options = options ?? new DatabaseOptions();
        _logger = logger ?? NullLogger<SqliteDatabaseInitializer>.Instance;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Ensure parent directory exists before EnsureCreatedAsync can create the database file.
            var databasePath = _options.DatabasePath;
            if (!string.IsNullOrWhiteSpace(databasePath))
            {
                var directory = Path.GetDirectoryName(databasePath);
                // Skipped for a bare file name such as library.db, whose directory part is empty
                // and which therefore resolves against the working directory.
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                {
                    _logger.LogInformation("Creating directory for SQLite database: {Directory}", directory);
                    Directory.CreateDirectory(directory);
                }
            }

            await using var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken);

            _logger.LogInformation("Ensuring SQLite database exists and schema is created...");
            // Creates the file and tables from the model when they are missing; an existing schema
            // is not altered.
            await dbContext.Database.EnsureCreatedAsync(cancellationToken);
            _logger.LogInformation("SQLite database initialized successfully.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unlogged so only real failures reach the error log
            // below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize SQLite database at '{DatabasePath}'.", _options.DatabasePath);
            throw;
        }
    }
}
