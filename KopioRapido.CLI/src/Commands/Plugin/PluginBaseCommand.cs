/*
 * Gives plugin commands an async Spectre command base that keeps the PluginManager received
 * through its constructor in a protected field for subclasses.
 */
using Spectre.Console.Cli;
using KopioRapido.Plugins.Host;

namespace KopioRapido.CLI.Commands.Plugin
{
    /// <summary>
    /// Base class for plugin commands
    /// </summary>
    public abstract class PluginBaseCommand<TSettings> : AsyncCommand<TSettings> where TSettings : CommandSettings
    {
        protected readonly PluginManager PluginManager;

        protected PluginBaseCommand(PluginManager pluginManager)
        {
            PluginManager = pluginManager;
        }
    }
}
