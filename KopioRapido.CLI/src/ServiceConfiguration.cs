/*
 * Builds the CLI's dependency-injection container in one pass. It loads an optional
 * appsettings.json plus environment variables, creates the log folder, sets the global Serilog
 * logger, runs the database schema migration synchronously, and then registers the core,
 * repository, copy-engine and plugin/transport services, nearly all as singletons. The logger is
 * set up before the migration so a migration failure can be logged. The migration finishes before
 * the provider is built. Any exception is recorded in both Serilog and the diagnostic logger and
 * then rethrown to the caller.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SQLite;
using KopioRapido.Core;
using KopioRapido.Core.Configuration;
using KopioRapido.Core.Core;
using KopioRapido.Core.Data;
using KopioRapido.Core.Data.Repositories;
using KopioRapido.Core.Services;
using KopioRapido.Services;
using KopioRapido.Plugins.Api;
using KopioRapido.Plugins.Host;
using KopioRapido.CLI.Services;
using Serilog;

namespace KopioRapido.CLI;

/// <summary>
/// Configures dependency injection and services for the CLI application.
/// </summary>
public static class ServiceConfiguration
{
    /// <summary>
    /// Configures all services and returns the service provider.
    /// </summary>
    /// <param name="customStateDirectory">Optional custom directory for application state.</param>
    /// <returns>The configured service provider.</returns>
    public static IServiceProvider ConfigureServices(string? customStateDirectory = null, bool jsonMode = false)
    {
        try
        {
            var services = new ServiceCollection();

            // Configuration
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                .AddEnvironmentVariables()
                .Build();

            // Registering the built instance means every service that takes IConfiguration sees
            // the same merged values, with environment variables overriding the JSON file.
            services.AddSingleton<IConfiguration>(configuration);
            services.AddSingleton<IAppConfigurationService, AppConfigurationService>();
            services.AddSingleton<ISecretsService, SecretsService>();

            // Create logs directory
            var localStateRoot = customStateDirectory != null
                ? Path.Combine(customStateDirectory, "Logs")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KopioRapido", "Logs");
            // CreateDirectory does nothing if the folder already exists and creates any missing
            // parents. When customStateDirectory is given, logs go to its Logs subfolder instead
            // of LocalApplicationData.
            Directory.CreateDirectory(localStateRoot);

            // Configure Serilog: file always, console output goes to stderr in JSON mode
            Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .Enrich.WithProperty("Application", "KopioRapido")
                .WriteTo.Console(
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                    levelSwitch: SerilogConsole.Switch,
                    standardErrorFromLevel: jsonMode ? Serilog.Events.LogEventLevel.Debug : null)
                .WriteTo.File(
                    Path.Combine(localStateRoot, "kopiorapido-.log"),
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{OperationId}] {Message:lj}{NewLine}{Exception}",
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 104857600,
                    rollOnFileSizeLimit: false,
                    shared: true,
                    flushToDiskInterval: TimeSpan.FromMilliseconds(250),
                    rollingInterval: Serilog.RollingInterval.Day)
                .CreateLogger();

            // Routes Microsoft.Extensions.Logging through the static Serilog logger configured
            // above. Injected ILogger instances therefore write to the same console and daily file
            // sinks. Those sinks keep 14 files with a 100 MiB cap per file, and because rolling on
            // size is off, events past the cap are dropped for the rest of that day.
            services.AddLogging(builder => builder.AddSerilog());
            // This second AddLogging call adds to the same builder and sets an Information floor,
            // so Debug and Trace events from injected loggers are filtered out before they reach
            // Serilog's Verbose sinks.
            services.AddLogging(builder => builder.SetMinimumLevel(LogLevel.Information));
            // Provides a non-generic ILogger with the category "KopioRapido" for services that ask
            // for the plain interface. It is created from the container's factory on first
            // request.
            services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("KopioRapido"));

            // Core services
            var databaseService = new DatabaseService(customStateDirectory);
            // These are built eagerly rather than by the container because the migration needs a
            // live instance before the provider exists. The same instances are registered below,
            // so every consumer shares them.
            var databaseManager = new DatabaseManager(customStateDirectory);
            var migrationManager = new MigrationManager(databaseService);

            // Ensure database schema is migrated to latest version
            // This must happen BEFORE creating the repository instance
            try
            {
                // GetAwaiter().GetResult() blocks until the asynchronous migration completes and
                // rethrows its exception unwrapped instead of as an AggregateException.
                migrationManager.EnsureLatestSchema().GetAwaiter().GetResult();
            }
            catch (Exception migrationEx)
            {
                // The failure is logged and swallowed, so the container is still built and the CLI
                // starts on whatever schema is present.
                Log.Logger.Error(migrationEx, "Database migration failed, continuing anyway");
            }

            services.AddSingleton(databaseService);
            // The factory runs once, on first resolution, and its connection is then cached as a
            // singleton shared by every consumer of that connection type.
            services.AddSingleton(sp => databaseService.GetConnection());
            services.AddSingleton(databaseManager);
            services.AddSingleton(migrationManager);
            services.AddSingleton<OperationRepository>();
            services.AddSingleton<CompletedFileRepository>();
            services.AddSingleton<MetadataIndexRepository>();
            services.AddSingleton<HistoricalPerformanceRepository>();
            services.AddSingleton<UserPreferencesRepository>();
            services.AddSingleton<IMetadataIndexer, MetadataIndexer>();
            services.AddSingleton<KopioRapido.Core.Services.IHistoricalPerformanceService, KopioRapido.Core.Services.HistoricalPerformanceService>();
            // Built by a factory because it needs the state directory and the JSON flag. Console
            // logging from this service is turned off whenever jsonMode is true.
            services.AddSingleton<ILoggingService>(sp => new LoggingService(customStateDirectory, jsonMode)
            {
                ConsoleLoggingEnabled = !jsonMode
            });
            services.AddSingleton<IProgressTrackerService, ProgressTrackerService>();
            services.AddSingleton<IResumeService, ResumeService>();
            services.AddSingleton<IPerformanceMonitorService, PerformanceMonitorService>();
            services.AddSingleton<IQuickScanService, QuickScanService>();
            services.AddSingleton<FileCopyEngine>();
            // Registering the concrete type and the interface separately makes two distinct
            // singletons, so resolving FileCopyEngine and ICopyEngine yields different instances.
            services.AddSingleton<ICopyEngine, FileCopyEngine>();
            services.AddSingleton<OSCopyEngine>();
            services.AddSingleton<FileComparisonHelper>();
            // As with the copy engine, the concrete and interface registrations each produce their
            // own FileComparisonHelper instance.
            services.AddSingleton<IFileComparisonHelper, FileComparisonHelper>();
            services.AddSingleton<KopioRapido.Core.IStorageProfiler, KopioRapido.Core.StorageProfiler>();
            services.AddSingleton<KopioRapido.Core.IFileAnalyzer, KopioRapido.Core.FileAnalyzer>();
            services.AddSingleton<ITransferIntelligenceEngine, TransferIntelligenceEngine>();
            services.AddSingleton<KopioRapido.Core.Services.BenchmarkService>();
            services.AddSingleton<KopioRapido.Core.Services.ComparisonBenchmarkService>();
            services.AddSingleton<KopioRapido.CLI.Output.PerformanceReportExporter>();
            services.AddSingleton<KopioRapido.Services.IFileOperationService, KopioRapido.Services.FileOperationService>();
            services.AddSingleton<KopioRapido.CLI.Services.ITelemetryService, KopioRapido.CLI.Services.TelemetryService>();

            // Plugin system services
            services.AddSingleton<KopioRapido.CLI.Services.OperationPathAnalyzer>();
            services.AddSingleton<PluginManager>();
            services.AddSingleton<PluginRegistryClient>();
            services.AddSingleton<PluginManifestReader>();
            services.AddHttpClient<PluginRegistryClient>();
            // OperationPathAnalyzer asks this registry whether the text before the first colon is
            // a known scheme. A single ASCII letter is rejected as a drive letter before the
            // registry is consulted.
            services.AddSingleton<ITransportRegistry, SchemeTransportRegistry>();
            services.AddSingleton<KopioRapido.CLI.Services.SchemeTransferService>();

            // Types registered here are constructed lazily on first resolution, so constructor
            // failures surface when a service is requested, not at this call.
            return services.BuildServiceProvider();
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "ConfigureServices failed");
            DiagnosticLogger.LogException("ConfigureServices", ex);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }
}
