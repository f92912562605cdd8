/*
 * Maps tracks to a Tracks table keyed by Id, with a required file path and indexes on artist,
 * album, title and date added.
 */
using Microsoft.EntityFrameworkCore;
using MusicManager.Infrastructure.Persistence.Entities;

namespace MusicManager.Infrastructure.Persistence;

public class MusicManagerDbContext : DbContext
{
    public MusicManagerDbContext(DbContextOptions<MusicManagerDbContext> options)
        : base(options)
    {
    }

    public DbSet<TrackEntity> Tracks => Set<TrackEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<TrackEntity>(builder =>
        {
            builder.ToTable("Tracks");
            builder.HasKey(t => t.Id);

            builder.Property(t => t.FilePath)
                   .IsRequired();

            // Because this index is unique, saving a second track with a file path already stored
            // fails, so each file appears at most once in the table.
            builder.HasIndex(t => t.FilePath)
                   .IsUnique();

            builder.HasIndex(t => t.Artist);
            builder.HasIndex(t => t.Album);
            builder.HasIndex(t => t.Title);
            builder.HasIndex(t => t.DateAdded);
        });
    }
}
