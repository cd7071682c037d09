/*
 * Checks which log entries UiLoggerProvider passes on to UiLogEventHub and what they carry. Hub
 * wires a provider to a fresh hub whose LogReceived handler collects every forwarded entry in a
 * list, so each test asserts on that list.
 */
using Microsoft.Extensions.Logging;
using SyncClient;
using Xunit;

public class UiLoggerProviderTests
{
    private static (List<UiLogEntry> Entries, ILoggerProvider Provider) Hub()
    {
        var hub = new UiLogEventHub();
        var entries = new List<UiLogEntry>();
        hub.LogReceived += (_, e) => entries.Add(e);
        return (entries, new UiLoggerProvider(hub));
    }

    [Fact]
    public void Entries_below_information_are_dropped()
    {
        var (entries, provider) = Hub();
        var logger = provider.CreateLogger("Sync");

        // Debug is below the Information threshold and never reaches the hub.
        logger.LogDebug("debug");
        logger.LogInformation("info");

        var entry = Assert.Single(entries);
        Assert.Equal("info", entry.Message);
        Assert.Equal(LogLevel.Information, entry.LogLevel);
        Assert.Equal("Sync", entry.CategoryName);
    }

    [Fact]
    public void Ef_command_entries_pass_only_from_error_up()
    {
        var (entries, provider) = Hub();
        // EF Core's command category has a stricter threshold, so its warnings are dropped.
        var logger = provider.CreateLogger("Microsoft.EntityFrameworkCore.Database.Command");

        logger.LogWarning("select 1");
        logger.LogError("failed command");

        Assert.Equal("failed command", Assert.Single(entries).Message);
    }

    [Fact]
    public void An_empty_message_shows_the_exception_and_an_entry_with_neither_is_dropped()
    {
        var (entries, provider) = Hub();
        var logger = provider.CreateLogger("Sync");
        var error = new InvalidOperationException("boom");

        // An empty message with an exception is kept, and its message shows the exception text;
        // the next call has neither and is dropped.
        logger.LogError(error, "");
        logger.LogError("");

        var entry = Assert.Single(entries);
        Assert.Same(error, entry.Exception);
        Assert.Contains("boom", entry.Message);
    }
}
