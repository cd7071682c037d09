/*
 * Reads, validates and writes the client's database connection and web API settings in a JSON
 * configuration file. Load and Save both go through LoadRoot, so the file must already exist and
 * hold a JSON object. Save validates first, then edits only its four keys in the parsed tree and
 * rewrites the whole file, keeping any other content.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyncClient
{
    public sealed class SyncSettings
    {
        public string LocalDatabaseConnectionString { get; set; } = string.Empty;

        public string SyncWebApiEndpoint { get; set; } = string.Empty;

        public string WebApiUsername { get; set; } = string.Empty;

        public string WebApiPassword { get; set; } = string.Empty;
    }

    public interface ISyncSettingsService
    {
        string SettingsPath { get; }

        SyncSettings Load();

        IReadOnlyList<string> Validate(SyncSettings settings);

        void Save(SyncSettings settings);
    }

    public sealed class SyncSettingsService : ISyncSettingsService
    {
        public SyncSettingsService(string settingsPath)
        {
            SettingsPath = settingsPath;
        }

        public string SettingsPath { get; }

        /// <summary>
        /// Missing keys, and keys holding JSON null, come back as empty strings, which Validate
        /// then reports as required.
        /// </summary>
        public SyncSettings Load()
        {
            var root = LoadRoot();

            return new SyncSettings
            {
                LocalDatabaseConnectionString = GetString(root, "ConnectionStrings", "LocalDatabase"),
                SyncWebApiEndpoint = GetString(root, "SyncWebApiEndpoint"),
                WebApiUsername = GetString(root, "WebApiUsername"),
                WebApiPassword = GetString(root, "WebApiPassword")
            };
        }

        /// <summary>
        /// Checks every field and returns all the messages instead of stopping at the first; an
        /// empty list means the settings are valid.
        /// </summary>
        public IReadOnlyList<string> Validate(SyncSettings settings)
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(settings.LocalDatabaseConnectionString))
            {
                errors.Add("LocalDatabase connection string is required.");
            }

            if (string.IsNullOrWhiteSpace(settings.SyncWebApiEndpoint))
            {
                errors.Add("SyncWebApiEndpoint is required.");
            }
            else if (!Uri.TryCreate(settings.SyncWebApiEndpoint.Trim(), UriKind.Absolute, out _))
            {
                errors.Add("SyncWebApiEndpoint must be a valid absolute URL.");
            }

            if (string.IsNullOrWhiteSpace(settings.WebApiUsername))
            {
                errors.Add("WebApiUsername is required.");
            }

            if (string.IsNullOrWhiteSpace(settings.WebApiPassword))
            {
                errors.Add("WebApiPassword is required.");
            }

            return errors;
        }

        public void Save(SyncSettings settings)
        {
            // Validation runs before the file is read, so invalid settings throw with all messages
            // joined by newlines and leave the file untouched.
            var errors = Validate(settings);
            if (errors.Count > 0)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
            }

            var root = LoadRoot();
            // Creates or replaces the section when it is missing or is not an object, so the
            // indexer below always has an object to write into.
            if (root["ConnectionStrings"] is not JsonObject connectionStrings)
            {
                connectionStrings = new JsonObject();
                root["ConnectionStrings"] = connectionStrings;
            }

            connectionStrings["LocalDatabase"] = settings.LocalDatabaseConnectionString;
            // Only the endpoint is stored trimmed; the other values are written exactly as given.
            root["SyncWebApiEndpoint"] = settings.SyncWebApiEndpoint.Trim();
            root["WebApiUsername"] = settings.WebApiUsername;
            root["WebApiPassword"] = settings.WebApiPassword;

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            // Overwrites the file in one call with indented JSON followed by a trailing newline.
            File.WriteAllText(SettingsPath, root.ToJsonString(options) + Environment.NewLine);
        }

        private JsonObject LoadRoot()
        {
            if (!File.Exists(SettingsPath))
            {
                throw new FileNotFoundException("Configuration file not found.", SettingsPath);
            }

            var jsonContent = File.ReadAllText(SettingsPath);
            // A file that holds an array or the literal null fails the cast and throws here, while
            // malformed JSON throws from Parse itself.
            return JsonNode.Parse(jsonContent) as JsonObject
                   ?? throw new InvalidOperationException("Configuration file must contain a JSON object.");
        }

        private static string GetString(JsonObject root, string name)
        {
            return root[name]?.GetValue<string>() ?? string.Empty;
        }

        private static string GetString(JsonObject root, string sectionName, string name)
        {
            return root[sectionName]?[name]?.GetValue<string>() ?? string.Empty;
        }
    }
}
