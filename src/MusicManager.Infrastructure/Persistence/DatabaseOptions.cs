/*
 * Holds the SQLite file path, defaulting to MusicManager/library.db under local application data,
 * and builds the matching Data Source connection string.
 */
using System;
using System.IO;

namespace MusicManager.Infrastructure.Persistence;

public sealed class DatabaseOptions
{
    public string DatabasePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MusicManager",
        "library.db");

    public string ConnectionString => $"Data Source={DatabasePath}";
}
