/*
 * Builds the dependency injection container at startup, prepares the local SQLite library
 * database, and shows the main window resolved from that container. ConfigureServices registers
 * the tag, metadata, artwork, source, conversion, persistence, settings and queue services as
 * singletons, with typed HttpClients for the web lookups and transient view models and window.
 * Handlers for unhandled exceptions log through the container's logger, and the UI-thread one also
 * shows an error dialog and keeps the app alive. On exit the handlers are detached and the
 * container is disposed together with the singletons it created.
 */
using System.Net.Http;
using System.Windows;
using MusicManager.Application.Abstractions;
using MusicManager.Infrastructure.Artwork;
using MusicManager.Infrastructure.Artwork.CoverArtArchive;
using MusicManager.Infrastructure.Audio;
using MusicManager.Infrastructure.IO;
using MusicManager.Infrastructure.Metadata.MusicBrainz;
using MusicManager.Infrastructure.Persistence;
using MusicManager.Infrastructure.Settings;
using MusicManager.Infrastructure.Sources;
using MusicManager.Application.Services;
using MusicManager.Desktop.Services;
using MusicManager.Desktop.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MusicManager.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Both stay null until OnStartup builds the container, so the exception handlers and OnExit
    /// reach them through null-conditional access.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    private ILogger<App>? _logger;

    /// <summary>
    /// Runs as async void because it overrides the WPF startup method; the main window is shown
    /// only after database setup has completed or failed.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();
        _logger = _serviceProvider.GetRequiredService<ILogger<App>>();

        // Handlers are attached only after the logger exists, so an exception thrown while
        // building the container is not routed through them.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

        try
        {
            // A failed initialization is logged rather than rethrown, so the window still opens
            // without a working database.
            await _serviceProvider.GetRequiredService<IDatabaseInitializer>().InitializeAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to initialize the local track library database. The library view may be unavailable until this is resolved.");
        }

        // MainWindow is transient and takes MainViewModel, so resolving it builds that view model
        // and whatever it depends on from the container.
        var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
        mainWindow.Show();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddLogging(builder => builder.AddDebug());
        services.AddSingleton<IAudioTagReader, TagLibAudioTagReader>();
        services.AddSingleton<MusicBrainzRateLimiter>();
        // MusicBrainzClient is a typed client built with a factory-managed handler; the 15-second
        // timeout and JSON Accept header apply to every request it sends.
        services.AddHttpClient<MusicBrainzClient>(client =>
        {
            client.BaseAddress = new Uri("https://musicbrainz.org/ws/2/");
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MusicManager/0.1.0 (local desktop application)");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        });
        services.AddSingleton<IMetadataProvider, MusicBrainzMetadataProvider>();
        services.AddHttpClient<CoverArtArchiveClient>(client =>
        {
            client.BaseAddress = new Uri("https://coverartarchive.org/");
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MusicManager/0.1.0 (local desktop application)");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        });
        services.AddSingleton<IArtworkProvider, CoverArtArchiveProvider>();
        services.AddSingleton<IArtworkCache, InMemoryArtworkCache>();
        // This client has no base address, so it must be given absolute URLs, and its timeout is
        // twice that of the lookup clients.
        services.AddHttpClient<IArtworkDownloadService, HttpArtworkDownloadService>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MusicManager/0.1.0 (local desktop application)");
        });
        services.AddSingleton<ISafeFileWriteStrategy, TemporaryCopySafeFileWriteStrategy>();
        services.AddSingleton<IAudioTagWriter, TagLibAudioTagWriter>();
        // ISourceProvider is registered twice; injecting IEnumerable<ISourceProvider> yields both
        // in this order, while resolving a single ISourceProvider yields the last one,
        // WebMediaSourceProvider.
        services.AddSingleton<ISourceProvider, LocalFileSourceProvider>();
        services.AddSingleton<IYtDlpDetector, YtDlpDetector>();
        services.AddSingleton<IJsRuntimeDetector, JsRuntimeDetector>();
        services.AddSingleton<ISourceProvider, WebMediaSourceProvider>();
        services.AddSingleton<ISourceProviderRegistry, SourceProviderRegistry>();
        services.AddSingleton<IFFmpegDetector, FfmpegDetector>();
        services.AddSingleton<IAudioConversionService, FfmpegAudioConversionService>();
        // The external tool client gets a five-minute timeout and a browser-style User-Agent
        // instead of the app's own.
        services.AddHttpClient<IExternalToolService, ExternalToolService>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 10.0; Win64; x64) MusicManager/1.0");
        });
        services.AddSingleton<DatabaseOptions>();
        // The factory is a singleton so singleton repositories can create short-lived contexts;
        // the connection string comes from DatabaseOptions when the options are built.
        services.AddDbContextFactory<MusicManagerDbContext>((serviceProvider, options) =>
        {
            var databaseOptions = serviceProvider.GetRequiredService<DatabaseOptions>();
            options.UseSqlite(databaseOptions.ConnectionString);
        }, lifetime: ServiceLifetime.Singleton);
        services.AddSingleton<IDatabaseInitializer, SqliteDatabaseInitializer>();
        services.AddSingleton<ITrackRepository, SqliteTrackRepository>();
        services.AddSingleton<ISettingsService, JsonSettingsService>();
        services.AddSingleton<ILoadTrackService, LoadTrackService>();
        services.AddSingleton<IMetadataNormalizer, MetadataNormalizer>();
        services.AddSingleton<IMetadataMatcher, MetadataMatcher>();
        services.AddSingleton<ISearchMetadataService, SearchMetadataService>();
        services.AddSingleton<ISearchArtworkService, SearchArtworkService>();
        services.AddSingleton<IWriteTagsService, WriteTagsService>();
        services.AddSingleton<ILibraryService, LibraryService>();
        services.AddSingleton<ITrackProcessingPipeline, TrackProcessingPipeline>();
        // The saved concurrency is read once here, so a changed value takes effect from the next start.
        services.AddSingleton<IProcessingQueueService>(serviceProvider => new ProcessingQueueService(
            serviceProvider.GetRequiredService<ITrackProcessingPipeline>(),
            serviceProvider.GetRequiredService<ISettingsService>().GetSettingsAsync().GetAwaiter().GetResult().MaxQueueConcurrency,
            serviceProvider.GetService<ILogger<ProcessingQueueService>>()));
        services.AddSingleton<IFileDialogService, WindowsFileDialogService>();
        services.AddSingleton<IMessageDialogService, WindowsMessageDialogService>();
        // View models and the window are transient, so each resolution yields a new instance while
        // the singletons they use stay shared.
        services.AddTransient<TrackEditorViewModel>();
        services.AddTransient<LibraryViewModel>();
        services.AddTransient<QueueViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<MainWindow>();
    }

    /// <summary>
    /// Marking the exception handled keeps WPF from shutting the app down; the failing operation is
    /// abandoned but the dispatcher keeps running.
    /// </summary>
    private void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _logger?.LogError(e.Exception, "Unhandled exception on UI thread.");

        // Falls back to a plain MessageBox when the container isn't built yet or has no dialog
        // service registered.
        var messageDialogService = _serviceProvider?.GetService<IMessageDialogService>();
        var message = "Es ist ein unerwarteter Fehler aufgetreten. Die Anwendung wird fortgesetzt, aber bitte speichern Sie Ihre Arbeit und starten Sie die Anwendung bei Problemen neu.";

        if (messageDialogService is not null)
        {
            messageDialogService.ShowError(message, "Fehler");
        }
        else
        {
            MessageBox.Show(message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Only logs: this event cannot stop termination, and ExceptionObject may not be an Exception,
    /// in which case null is passed to the logger.
    /// </summary>
    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        _logger?.LogCritical(e.ExceptionObject as Exception, "Unhandled exception outside the UI thread. IsTerminating={IsTerminating}", e.IsTerminating);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Detaching first keeps a late exception from reaching a container that is being disposed.
        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException;
        // The queue service is only IAsyncDisposable, so the container is disposed asynchronously;
        // a synchronous Dispose would throw for it.
        _serviceProvider?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
