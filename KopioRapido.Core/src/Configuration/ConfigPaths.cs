/*
 * Picks the configuration root from the first non-empty value among KP_CONFIG_HOME, then
 * XDG_CONFIG_HOME, then the roaming application-data folder. Failing all of those, it uses .config
 * under the user profile.
 */
using System;
using System.IO;

namespace KopioRapido.Core.Configuration;

/// <summary>
/// Resolves the platform configuration directory.
/// </summary>
public static class ConfigPaths
{
    public static string ConfigRoot()
    {
        // KP_CONFIG_HOME wins when both variables are set. Values are returned as given, without
        // checking that the directory exists.
        string[] envVars = { "KP_CONFIG_HOME", "XDG_CONFIG_HOME" };
        foreach (var env in envVars)
        {
            var value = Environment.GetEnvironmentVariable(env);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(roaming))
        {
            return roaming;
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // If the profile path is empty too, Path.Combine yields the relative path ".config".
        return Path.Combine(userProfile, ".config");
    }
}
