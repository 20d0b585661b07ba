/*
 * Three separate EF Core contexts, one per SQLite file that Program registers. Music holds artists
 * and tracks. Videos and eBooks each hold one table whose FilePath gets a unique index, so saving
 * a second row with an existing path throws.
 */
using Microsoft.EntityFrameworkCore;
using NexusM.Models;

namespace NexusM.Data;

public class MusicDbContext(DbContextOptions<MusicDbContext> options) : DbContext(options)
{
    public DbSet<Artist> Artists => Set<Artist>();
    public DbSet<Track> Tracks => Set<Track>();
}

public class VideosDbContext(DbContextOptions<VideosDbContext> options) : DbContext(options)
{
    public DbSet<Video> Videos => Set<Video>();

    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<Video>().HasIndex(v => v.FilePath).IsUnique();
}

public class EBooksDbContext(DbContextOptions<EBooksDbContext> options) : DbContext(options)
{
    public DbSet<EBook> EBooks => Set<EBook>();

    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<EBook>().HasIndex(e => e.FilePath).IsUnique();
}
