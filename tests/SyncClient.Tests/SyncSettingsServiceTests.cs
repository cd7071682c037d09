/*
 * Tests loading, validating and saving of sync settings kept in a JSON file. Each test instance
 * works on its own temporary file, so Save is checked against what is really on disk and reloaded
 * with Load.
 */
using System.Text.Json.Nodes;
using SyncClient;
using Xunit;

public class SyncSettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own file path.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid():N}.json");

    /// <summary>
    /// File.Delete does not throw when the file was never created, as in tests that only validate.
    /// </summary>
    public void Dispose() => File.Delete(_path);

    /// <summary>
    /// Meets every validation rule, so tests can break one field at a time.
    /// </summary>
    private static SyncSettings Valid() => new()
    {
        LocalDatabaseConnectionString = "Server=.;Database=Shop",
        SyncWebApiEndpoint = "http://127.0.0.1:5080/api/",
        WebApiUsername = "user",
        WebApiPassword = "pass"
    };

    [Fact]
    public void Load_gives_empty_strings_for_missing_keys()
    {
        File.WriteAllText(_path, """{ "WebApiUsername": "user" }""");

        var settings = new SyncSettingsService(_path).Load();

        // Missing keys come back as empty strings, not null, so Validate treats absent and blank
        // values alike.
        Assert.Equal("", settings.LocalDatabaseConnectionString);
        Assert.Equal("", settings.SyncWebApiEndpoint);
        Assert.Equal("user", settings.WebApiUsername);
        Assert.Equal("", settings.WebApiPassword);
    }

    [Fact]
    public void Validate_reports_each_rule()
    {
        var service = new SyncSettingsService(_path);
        Assert.Empty(service.Validate(Valid()));

        var errors = service.Validate(new SyncSettings());
        // Exactly one error per field, so an empty endpoint gives only the required message and
        // not the URL message as well.
        Assert.Equal(4, errors.Count);
        Assert.Contains(errors, e => e.Contains("LocalDatabase"));
        Assert.Contains(errors, e => e.Contains("SyncWebApiEndpoint is required"));
        Assert.Contains(errors, e => e.Contains("WebApiUsername"));
        Assert.Contains(errors, e => e.Contains("WebApiPassword"));

        var malformed = Valid();
        malformed.SyncWebApiEndpoint = "not a url";
        // A non-empty but malformed endpoint yields only the URL message.
        Assert.Equal(["SyncWebApiEndpoint must be a valid absolute URL."], service.Validate(malformed));
    }

    [Fact]
    public void Save_refuses_invalid_settings_and_leaves_the_file()
    {
        File.WriteAllText(_path, "{}");
        var invalid = Valid();
        // A whitespace-only password counts as missing.
        invalid.WebApiPassword = " ";

        Assert.Throws<InvalidOperationException>(() => new SyncSettingsService(_path).Save(invalid));
        // The file keeps its old content, so validation happens before anything is written.
        Assert.Equal("{}", File.ReadAllText(_path));
    }

    [Fact]
    public void Save_trims_the_endpoint_and_keeps_other_keys()
    {
        File.WriteAllText(_path, """{ "NLog": { "a": 1 }, "ConnectionStrings": "x" }""");
        var settings = Valid();
        settings.SyncWebApiEndpoint = "  http://127.0.0.1:5080/api/  ";

        var service = new SyncSettingsService(_path);
        service.Save(settings);

        var root = JsonNode.Parse(File.ReadAllText(_path))!;
        // Unrelated sections such as NLog survive, so Save edits the existing JSON object rather
        // than replacing the whole file.
        Assert.Equal(1, root["NLog"]!["a"]!.GetValue<int>());
        Assert.Equal("http://127.0.0.1:5080/api/", root["SyncWebApiEndpoint"]!.GetValue<string>());
        var reloaded = service.Load();
        Assert.Equal("Server=.;Database=Shop", reloaded.LocalDatabaseConnectionString);
        Assert.Equal("pass", reloaded.WebApiPassword);
    }

    [Fact]
    public void Load_fails_on_a_missing_file_or_a_non_object_root()
    {
        Assert.Throws<FileNotFoundException>(() => new SyncSettingsService(_path).Load());

        File.WriteAllText(_path, "[1, 2]");
        // A root that is not a JSON object is refused with InvalidOperationException instead of
        // being read.
        Assert.Throws<InvalidOperationException>(() => new SyncSettingsService(_path).Load());
    }
}
