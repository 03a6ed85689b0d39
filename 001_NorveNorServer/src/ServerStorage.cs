/*
 * Builds the server's two SQLite stores from a ServerPaths. The constructor creates the data
 * directories, then wraps each database file path in a private context factory that applies
 * SqlitePragmas options, and hands those factories to NorveNorDatabase and DetectionCacheDatabase.
 * InitializeAsync must run after construction; it awaits the segment database setup before the
 * cache setup.
 */
using NorveNor.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorveNor.Server;

/// <summary>
/// Gestiona las instancias de base de datos para el servidor.
/// Usa bases de datos separadas: una para segmentos y otra para caché de detección.
/// </summary>
public sealed class ServerStorage
{
    private readonly SegmentContextFactory _segmentContextFactory;
    private readonly CacheContextFactory _cacheContextFactory;

    public ServerStorage(ServerPaths paths, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Directories are created before any factory exists, so the db folder is already present
        // when a context first opens its file.
        paths.EnsureDirectoriesCreated();
        Paths = paths;
        DataDirectory = paths.BaseDataDir;
        SegmentDatabasePath = paths.SegmentDbPath;
        CacheDatabasePath = paths.CacheDbPath;

        // Inicializar bases de datos separadas
        _segmentContextFactory = new SegmentContextFactory(SegmentDatabasePath);
        _cacheContextFactory = new CacheContextFactory(CacheDatabasePath);

        // Each database gets its own factory, so segment data and detection cache data live in
        // separate files.
        Database = new NorveNorDatabase(_segmentContextFactory, loggerFactory.CreateLogger<NorveNorDatabase>());
        CacheDatabase = new DetectionCacheDatabase(_cacheContextFactory, loggerFactory.CreateLogger<DetectionCacheDatabase>());
    }

    /// <summary>
    /// The string goes in as the CLI-priority value: a non-blank dataDirectory overrides the
    /// environment variable and auto-detection, while a blank one falls through to them.
    /// </summary>
    public ServerStorage(string dataDirectory, ILoggerFactory loggerFactory)
        : this(new ServerPaths(dataDirectory), loggerFactory)
    {
    }

    public ServerPaths Paths { get; }
    public string DataDirectory { get; }
    public string SegmentDatabasePath { get; }
    public string CacheDatabasePath { get; }
    public NorveNorDatabase Database { get; }
    public DetectionCacheDatabase CacheDatabase { get; }

    public async Task InitializeAsync()
    {
        // The cache database is initialized only after this completes, so an exception here skips
        // the cache step.
        await Database.InitializeAsync().ConfigureAwait(false);
        
        // Inicializar la base de datos de caché de detección
        CacheDatabase.TryInitialize();
    }

    /// <summary>
    /// Implementación de IDbContextFactory para SQLite.
    /// </summary>
    private sealed class SegmentContextFactory : IDbContextFactory<NorveNorDbContext>
    {
        private readonly string _dbPath;

        public SegmentContextFactory(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Each call builds fresh options and returns a new context, which the caller owns and
        /// disposes.
        /// </summary>
        public NorveNorDbContext CreateDbContext()
        {
            var builder = new DbContextOptionsBuilder<NorveNorDbContext>();
            SqlitePragmas.Configure(builder, _dbPath);
            return new NorveNorDbContext(builder.Options);
        }
    }

    private sealed class CacheContextFactory : IDbContextFactory<DetectionCacheDbContext>
    {
        private readonly string _dbPath;

        public CacheContextFactory(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Same pattern as the segment factory, but typed for the cache context and pointing at the
        /// cache file.
        /// </summary>
        public DetectionCacheDbContext CreateDbContext()
        {
            var builder = new DbContextOptionsBuilder<DetectionCacheDbContext>();
            SqlitePragmas.Configure(builder, _dbPath);
            return new DetectionCacheDbContext(builder.Options);
        }
    }
}
