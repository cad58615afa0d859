/*
 * Entry point for the kp tool, which picks one of three paths from the raw arguments. A leading
 * version flag prints a banner and the version. A help or version flag in the first two positions
 * runs a bare command tree with no services. Otherwise Main builds the service provider, loads
 * enabled plugins while console logging is muted, and builds the full command tree through a
 * registrar that resolves from that provider. It then adds one passthrough command per plugin
 * handler, runs the tree, records telemetry, and flushes and disposes everything.
 * SerilogConsole.Switch is the state shared across these steps.
 */
using KopioRapido.CLI.Commands;
using KopioRapido.CLI.Commands.Plugin;
using KopioRapido.CLI.Services;
using KopioRapido.Plugins.Api;
using KopioRapido.Plugins.Host;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Spectre.Console;
using Spectre.Console.Cli;
using System.Reflection;
using System.Text;

namespace KopioRapido.CLI;

/// <summary>
/// Shared log level switch for the Serilog console sink. Defaults to Information;
/// raised to Error while plugins load and again during shutdown.
/// </summary>
public static class SerilogConsole
{
	/// <summary>
	/// The field is readonly, but MinimumLevel on the switch is changed at run time, and every
	/// logger bound to the switch sees the new level at once.
	/// </summary>
	public static readonly LoggingLevelSwitch Switch = new(LogEventLevel.Information);
}

/// <summary>
/// Every registration call from Spectre.Console.Cli does nothing. Build returns a resolver over the
/// provider that was built before the command tree, so nothing new gets added to the container
/// here.
/// </summary>
internal class ServiceProviderTypeRegistrar : ITypeRegistrar
{
	private readonly IServiceProvider _provider;
	public ServiceProviderTypeRegistrar(IServiceProvider provider) { _provider = provider; }
	public void Register(Type service, Type implementation) { }
	public void RegisterInstance(Type service, object implementation) { }
	public void RegisterLazy(Type service, Func<object> factory) { }
	public ITypeResolver Build() => new ServiceProviderTypeResolver(_provider);
}

internal class ServiceProviderTypeResolver : ITypeResolver
{
	private readonly IServiceProvider _provider;
	public ServiceProviderTypeResolver(IServiceProvider provider) { _provider = provider; }
	/// <summary>
	/// Resolution tries four ways in order: settings types by their parameterless constructor, then
	/// the container, then the public constructor with the fewest parameters filled from the
	/// container, and last Activator as a fallback.
	/// </summary>
	public object? Resolve(Type? type)
	{
		if (type == null) return null;

		// Command settings are not registered in the DI container;
		// create them through their parameterless constructor.
		if (typeof(CommandSettings).IsAssignableFrom(type))
		{
			// Activator throws MissingMethodException when the settings type has no public
			// parameterless constructor.
			return Activator.CreateInstance(type);
		}
		var service = _provider.GetService(type);
		if (service != null) return service;

		// For a type with constructors (IFoo) and (IFoo, IBar), the one-parameter constructor is
		// tried. Ties keep the order GetConstructors returns, because OrderBy is stable.
		var ctors = type.GetConstructors().OrderBy(c => c.GetParameters().Length).ToArray();
		if (ctors.Length > 0)
		{
			var ctor = ctors[0];

			var dependencies = ctor.GetParameters();
			var args = new object?[dependencies.Length];
			var canResolve = true;

			for (int i = 0; i < dependencies.Length; i++)
			{
				args[i] = _provider.GetService(dependencies[i].ParameterType);
				// A value-type parameter missing from the container gets its default, for example
				// 0 for int or false for bool. A missing reference-type parameter marks the
				// constructor as unusable.
				if (args[i] == null && dependencies[i].ParameterType.IsValueType)
				{
					args[i] = Activator.CreateInstance(dependencies[i].ParameterType);
				}
				else if (args[i] == null)
				{
					canResolve = false;
				}
			}

			// When any reference dependency is unresolved, control falls through to the Activator
			// call below instead of invoking with nulls.
			if (canResolve)
			{
				return ctor.Invoke(args);
			}
		}

		// This throws when the type has no public parameterless constructor, for example when it
		// only has constructors whose dependencies the container lacks.
		return Activator.CreateInstance(type);
	}
}

class Program
{
	/// <summary>
	/// Only the version path calls this. It writes through plain Console, so the UTF-8 output
	/// encoding set at the top of Main must already be in place for the block characters.
	/// </summary>
	private static void ShowStaticLogo()
	{
		var lines = new[]
		{
			"=============================================================================================",
			"  ██╗  ██╗  ██████╗ ██████╗  ██╗ ██████╗        ██████╗   █████╗ ██████╗  ██╗██████╗   ██████╗ ",
			"  ██║ ██╔╝ ██╔═══██╗██╔══██╗ ██║██╔═══██╗       ██╔══██╗ ██╔══██╗██╔══██╗ ██║██╔══██╗ ██╔═══██╗",
			"  █████╔╝  ██║   ██║██████╔╝ ██║██║   ██║       ██████╔╝ ███████║██████╔╝ ██║██║  ██║ ██║   ██║",
			"  ██╔═██╗  ██║   ██║██╔═══╗  ██║██║   ██║       ██╔══██╗ ██╔══██║██╔═══╗  ██║██║  ██║ ██║   ██║",
			"  ██║  ██╗ ╚██████╔╝██║      ██║╚██████╔╝       ██║  ██║ ██║  ██║██║      ██║██████╔╝ ╚██████╔╝",
			"  ╚═╝  ╚═╝  ╚═════╝ ╚═╝      ╚═╝ ╚═════╝        ╚═╝  ╚═╝  ╚═╝  ╚═╝╚═╝      ╚═╝ ╚═════╝  ╚═════╝ ",
			"=============================================================================================",
			""
		};

		foreach (var line in lines)
		{
			Console.WriteLine(line);
		}
		Console.WriteLine();
		Console.Out.Flush();
	}

	static async Task<int> Main(string[] args)
	{
		try
		{
			// This is set before any output so that both the banner and Spectre's output render
			// non-ASCII characters correctly.
			Console.OutputEncoding = Encoding.UTF8;

			// Handle --version / -v given as the first argument.
			if (args.Length >= 1 && (args[0] == "--version" || args[0] == "-v"))
			{
				ShowStaticLogo();
				var infoVersion = typeof(Program).Assembly
					.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
						?? typeof(Program).Assembly.GetName().Version?.ToString()
							?? "Unknown";
				// Build metadata after a '+' is dropped, for example "1.2.0+abc123" becomes
				// "1.2.0". A string without '+' is kept whole.
				var version = infoVersion.Split('+')[0];
				Console.WriteLine($"KopioRapido CLI v{version} (.NET {Environment.Version})");
				return 0;
			}

			// For help/version requests skip building the service provider;
			// a plain command tree is enough for Spectre to print help.
			if (ShouldShowHelpOnly(args))
			{
				// With no registrar, none of the application services are built. This tree copies
				// the built-in commands of the full tree below, but it has no plugin commands,
				// because those are only known after plugins load.
				var cliApp = new CommandApp(null);
				cliApp.Configure(config => {
					config.SetApplicationName("kp");

					config.AddCommand<CopyCommand>("copy").WithDescription("Copy files from source to destination");
					config.AddCommand<MoveCommand>("move").WithDescription("Move files (copy then delete source)");
					config.AddCommand<SyncCommand>("sync").WithDescription("One-way sync (missing/newer files only)");
					config.AddCommand<MirrorCommand>("mirror").WithDescription("Mirror source to destination (includes deletions)");
					config.AddCommand<BiDirectionalSyncCommand>("bidirectional-sync").WithDescription("Two-way sync (newer timestamp wins)");
					config.AddCommand<ResumeCommand>("resume").WithDescription("Resume an interrupted operation");
					config.AddCommand<ListCommand>("list").WithDescription("List resumable operations");
					config.AddCommand<BenchmarkCommand>("benchmark").WithDescription("Run performance benchmarks");
					config.AddCommand<CompletionCommand>("completion").WithDescription("Generate shell completion scripts");

					config.AddBranch("plugin", plugin => {
						plugin.SetDescription("Manage KopioRapido plugins");
						// `kp plugin` with no subcommand runs PluginCommand.
						plugin.SetDefaultCommand<PluginCommand>();
						plugin.AddCommand<PluginAddCommand>("add").WithDescription("Install a plugin from the registry");
						plugin.AddCommand<PluginRemoveCommand>("remove").WithDescription("Remove a plugin");
						plugin.AddCommand<PluginUpdateCommand>("update").WithDescription("Update plugins");
						plugin.AddCommand<PluginListCommand>("list").WithDescription("List plugins");
						plugin.AddCommand<PluginToggleCommand>("toggle").WithDescription("Enable/disable a plugin");
						plugin.AddCommand<PluginStatusCommand>("status").WithDescription("Show plugin details");
						plugin.AddCommand<PluginPinCommand>("pin").WithDescription("Pin a plugin to a version");
						plugin.AddCommand<PluginNewCommand>("new").WithDescription("Create a plugin template");
						plugin.AddCommand<PluginDevCommand>("dev").WithDescription("Start the plugin dev server");
					});
				});

				// Convert -? to -h
				var cliArgs = args.Select(a => a == "-?" ? "-h" : a).ToArray();
				return await cliApp.RunAsync(cliArgs);
			}

			// "--json" is matched anywhere in the arguments with an ordinal comparison, so
			// "--JSON" does not count.
			var services = ServiceConfiguration.ConfigureServices(null, args.Contains("--json", StringComparer.Ordinal));

			// Load the user's enabled plugins before the command tree is built so
			// their commands can be registered below.
			try
			{
				// Keep plugin startup output quiet while loading.
				SerilogConsole.Switch.MinimumLevel = LogEventLevel.Error;
				// The manager is resolved inside the try, so a failure to construct it is also
				// reported as a warning. The finally restores the Information level on every path.
				var manager = services.GetRequiredService<PluginManager>();
				await manager.LoadEnabledPluginsAsync();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine($"Warning: failed to load plugins: {ex.Message}");
			}
			finally
			{
				SerilogConsole.Switch.MinimumLevel = LogEventLevel.Information;
			}

			try
			{
				var telemetry = services.GetRequiredService<ITelemetryService>();
				// The plugin list given to telemetry holds installed plugins, not only the loaded
				// ones. Any failure here is ignored.
				telemetry.SetPlugins(services.GetRequiredService<PluginManager>().GetInstalledPlugins().Select(p => p.Name));
			}
			catch { }

			// The first argument that does not start with "-" is taken as the command name. For
			// example, ["--json", "copy", "a"] gives "copy", "plugin add x" gives "plugin", and
			// arguments made only of options give "other".
			var invokedCommand = args.FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal)) ?? "other";

			try
			{
				var registrar = new ServiceProviderTypeRegistrar(services);
				var app = new CommandApp(registrar);
				app.Configure(config =>
				{
					config.SetApplicationName("kp");

					// Register built-in commands
					config.AddCommand<CopyCommand>("copy")
						.WithDescription("Copy files from source to destination");
					config.AddCommand<MoveCommand>("move")
						.WithDescription("Move files (copy then delete source)");
					config.AddCommand<SyncCommand>("sync")
						.WithDescription("One-way sync (missing/newer files only)");
					config.AddCommand<MirrorCommand>("mirror")
						.WithDescription("Mirror source to destination (includes deletions)");
					config.AddCommand<BiDirectionalSyncCommand>("bidirectional-sync")
						.WithDescription("Two-way sync (newer timestamp wins)");
					config.AddCommand<ResumeCommand>("resume")
						.WithDescription("Resume an interrupted operation");
					config.AddCommand<ListCommand>("list")
						.WithDescription("List resumable operations");
					config.AddCommand<BenchmarkCommand>("benchmark")
						.WithDescription("Run performance benchmarks");
					config.AddCommand<CompletionCommand>("completion")
						.WithDescription("Generate shell completion scripts");

					config.AddBranch("plugin", plugin =>
					{
						plugin.SetDescription("Manage KopioRapido plugins");
						// `kp plugin` with no subcommand runs PluginCommand.
						plugin.SetDefaultCommand<PluginCommand>();
						plugin.AddCommand<PluginAddCommand>("add").WithDescription("Install a plugin from the registry");
						plugin.AddCommand<PluginRemoveCommand>("remove").WithDescription("Remove a plugin");
						plugin.AddCommand<PluginUpdateCommand>("update").WithDescription("Update plugins");
						plugin.AddCommand<PluginListCommand>("list").WithDescription("List plugins");
						plugin.AddCommand<PluginToggleCommand>("toggle").WithDescription("Enable/disable a plugin");
						plugin.AddCommand<PluginStatusCommand>("status").WithDescription("Show plugin details");
						plugin.AddCommand<PluginPinCommand>("pin").WithDescription("Pin a plugin to a version");
						plugin.AddCommand<PluginNewCommand>("new").WithDescription("Create a plugin template");
						plugin.AddCommand<PluginDevCommand>("dev").WithDescription("Start the plugin dev server");
					});

					// Plugin commands: every loaded plugin that implements
					// IPluginCommandHandler gets a PluginPassthroughCommand at its CommandPath.
						var pluginManager = services.GetRequiredService<PluginManager>();
						// This must run after LoadEnabledPluginsAsync above, since only plugins
						// loaded by then get commands. Loaded plugins that do not implement
						// IPluginCommandHandler are skipped.
						foreach (var pluginName in pluginManager.GetLoadedPlugins())
						{
							if (pluginManager.GetPlugin(pluginName) is not IPluginCommandHandler handler)
								continue;
							// Every plugin command maps to the same PluginPassthroughCommand type.
							// Here they differ only by route name and description.
							config.AddCommand<PluginPassthroughCommand>(handler.CommandPath)
								.WithDescription(handler.Description);
						}

					// This asks Spectre to check the declared command examples against the
					// finished tree when the app runs.
					config.ValidateExamples();
				});

				var result = await app.RunAsync(args);

				// A command is recorded only when RunAsync returns. An exception skips straight to
				// the finally, so nothing is recorded for it.
				try { services.GetRequiredService<ITelemetryService>().RecordCommand(invokedCommand); }
				catch { }
				return result;
			}
			finally
			{
				// The flush sits in the finally, so it runs after both success and failure. The
				// console level is then raised to Error so that output from disposal stays quiet.
				try { await services.GetRequiredService<ITelemetryService>().FlushAsync(); } catch { }
				SerilogConsole.Switch.MinimumLevel = LogEventLevel.Error;
				// Dispose service provider to release file locks (e.g. logs).
				if (services is IAsyncDisposable asyncDisposable)
				{
					// DisposeAsync is preferred when the provider supports it, so asynchronously
					// disposable services are released properly. Errors during disposal are
					// ignored.
					try { await asyncDisposable.DisposeAsync().ConfigureAwait(false); } catch { }
				}
				else if (services is IDisposable disposable)
				{
					try { disposable.Dispose(); } catch { }
				}
			}
		}
		catch (Exception ex)
		{
			Log.Logger.Fatal(ex, "FATAL CLI startup error");
			DiagnosticLogger.LogException("FATAL CLI STARTUP", ex);
			Console.Error.WriteLine($"\nA fatal error occurred: {ex.Message}");
			Console.Error.WriteLine($"Check diagnostic log at: {DiagnosticLogger.GetLogFilePath()}");

			// Startup failures exit with 3 for InvalidOperationException and 1 for anything else.
			// Normal runs return whatever app.RunAsync produced instead.
			return ex is InvalidOperationException ? 3 : 1;
		}
		finally
		{
			// The static logger is flushed on every exit path, including the early version and
			// help returns.
			Log.CloseAndFlush();
		}
	}

	private static bool ShouldShowHelpOnly(string[] args)
	{
		// Only the first two positions are checked. "kp copy --help" takes the help-only path,
		// while "kp copy a --help" goes to the full app. A first-position "-v" or "--version"
		// never reaches here, because Main handles it earlier.
		if (args.Length >= 1 && (args[0] == "--help" || args[0] == "-h" || args[0] == "-?" || args[0] == "--version" || args[0] == "-v"))
			return true;
		if (args.Length >= 2 && (args[1] == "--help" || args[1] == "-h" || args[1] == "-?" || args[1] == "--version" || args[1] == "-v"))
			return true;
		return false;
	}
}
