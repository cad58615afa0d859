/*
 * Reads application, storage and logging settings from an IConfiguration by colon-separated keys
 * and falls back to built-in defaults when a key is absent. The constructor rejects a null
 * configuration, then requires Storage:BaseDirectory to be non-empty, so a constructed instance
 * always has that key. Properties read the configuration again on every access rather than
 * caching. StorageBaseDirectory is passed through ResolvePath, which expands one leading %NAME%
 * token into a real directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace KopioRapido.Core.Configuration
{
    public class AppConfigurationService : IAppConfigurationService
    {
        private readonly IConfiguration _configuration;

        public AppConfigurationService(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            
            // Validate required configuration
            ValidateConfiguration();
        }

        // Application Settings
        public string ApplicationName => _configuration["Application:Name"] ?? "KopioRapido";
        public string Version => _configuration["Application:Version"] ?? "unknown";
        public string Environment => _configuration["Application:Environment"] ?? "Production";

        // Storage Settings  
        public string StorageBaseDirectory => ResolvePath(_configuration["Storage:BaseDirectory"] ?? "%LocalApplicationData%/KopioRapido");
        /// <summary>
        /// int.Parse throws FormatException when the configured value is not a whole number, and
        /// this happens on every read of the property.
        /// </summary>
        public int MaxLogRetentionDays => int.Parse(_configuration["Storage:MaxLogRetentionDays"] ?? "14");
        /// <summary>
        /// The default equals 100 × 1024 × 1024 bytes; long.Parse throws on a non-numeric setting.
        /// </summary>
        public long MaxLogFileBytes => long.Parse(_configuration["Storage:MaxLogFileBytes"] ?? "104857600");

        // Logging Settings
        public string DefaultLogLevel => _configuration["Logging:LogLevel:Default"] ?? "Information";

        // Helper methods
        private static string ResolvePath(string path)
        {
            // Handle environment variable substitution like %LocalApplicationData%
            if (path.StartsWith("%") && path.IndexOf('%', 1) > 0)
            {
                // For "%LocalApplicationData%/KopioRapido" the name is the text between the first
                // and second percent signs: "LocalApplicationData".
                var envVar = path.Substring(1, path.IndexOf('%', 1) - 1);
                var envValue = System.Environment.GetEnvironmentVariable(envVar);
                if (envValue != null)
                {
                    // The remainder starts after the last percent sign, and its leading slashes
                    // are trimmed because Path.Combine returns only the second argument when that
                    // argument is rooted. So "/KopioRapido" becomes "KopioRapido".
                    var remaining = path.Substring(path.LastIndexOf('%') + 1).TrimStart('/', '\\');
                    return Path.Combine(envValue, remaining);
                }
                
                // Fallback for common environment variables
                if (envVar == "LocalApplicationData")
                {
                    var remaining = path.Substring(path.LastIndexOf('%') + 1).TrimStart('/', '\\');
                    // Reached when the environment has no variable by that name, so the
                    // special-folder API supplies the directory instead.
                    return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), remaining);
                }
                
                // Return original if we can't resolve it
                return path;
            }
            
            // Paths without a leading %NAME% token, including relative ones, are returned
            // unchanged.
            return path;
        }

        private void ValidateConfiguration()
        {
            var errors = new List<string>();
            
            if (string.IsNullOrEmpty(_configuration["Storage:BaseDirectory"]))
            {
                errors.Add("Storage:BaseDirectory");
            }

            if (errors.Count > 0)
            {
                // Every missing key is listed in the message, joined by commas.
                throw new InvalidOperationException($"KopioRapido configuration validation failed. Missing required settings: {string.Join(", ", errors)}");
            }
        }
    }
}
