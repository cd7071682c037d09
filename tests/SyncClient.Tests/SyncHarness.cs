/*
 * Starts the head-office API over a TableStore on a loopback port and records the path and UTC
 * arrival time of every request through a middleware. It also holds one in-memory SQLite
 * connection that every context it makes shares, so rows saved through one context are seen by the
 * next while the harness lives. Tests seed head-office tables with Seed, open contexts with
 * NewContext and build clients with NewClient, which call Endpoint. Two interceptors let SQLite
 * take the SQL Server identity handling the client relies on. DisposeAsync stops the server and
 * then closes the connection, which discards the whole database.
 */
using System.Data.Common;
using System.Text.Json.Nodes;
using AutoMapper;
using Entities;
using HqServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Runs the program's SyncClient against the head-office replacement (in-process, on a free
/// loopback port) and an AppDbContext on SQLite in place of the shop's SQL Server database.
/// </summary>
public sealed class SyncHarness : IAsyncDisposable
{
    /// <summary>
    /// These are the store and till identity given to every client NewClient builds. Tests seed
    /// head-office rows with this StoreId when they must match the client.
    /// </summary>
    public const int StoreId = 7;
    public const int CashRegister = 2;

    /// <summary>
    /// An in-memory SQLite database exists only while a connection to it is open. So this single
    /// connection is opened in the constructor and kept until DisposeAsync.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly WebApplication _server;
    /// <summary>
    /// This list is shared with the middleware added in StartAsync. Both sides lock it, because
    /// requests are handled on server threads.
    /// </summary>
    private readonly List<(string Path, DateTime Time)> _requests;

    private SyncHarness(WebApplication server, TableStore hq, string endpoint, List<(string Path, DateTime Time)> requests)
    {
        _server = server;
        Hq = hq;
        Endpoint = endpoint;
        _requests = requests;
        // The connection is opened before EnsureCreated so the schema built through this
        // short-lived context outlives it. Otherwise the database would be dropped when EF closed
        // the connection it had opened itself.
        _connection.Open();
        using var context = NewContext();
        context.Database.EnsureCreated();
    }

    public TableStore Hq { get; }

    public string Endpoint { get; }

    public List<string> Log { get; } = new();

    public static async Task<SyncHarness> StartAsync()
    {
        var store = new TableStore();
        // Port 0 lets the operating system choose a free port. The real address is read after the
        // server starts.
        var server = HqApi.Create(["--urls", "http://127.0.0.1:0"], store);
        var requests = new List<(string Path, DateTime Time)>();
        // Middleware added before start runs for every request. It records what FirstRequestTime
        // searches.
        server.Use((context, next) =>
        {
            lock (requests)
            {
                requests.Add((context.Request.Path.Value!, DateTime.UtcNow));
            }

            return next(context);
        });
        await server.StartAsync();
        var address = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new SyncHarness(server, store, address + "/api/", requests);
    }

    /// <summary>
    /// When (UTC) the head-office replacement was first asked for that path below /api/.
    /// </summary>
    public DateTime FirstRequestTime(string path)
    {
        lock (_requests)
        {
            // Entries are appended in arrival order, so the earliest request for the path wins.
            // First throws if that path was never requested.
            return _requests.First(x => x.Path == "/api/" + path).Time;
        }
    }

    /// <summary>
    /// Every call gives a new context on the same open connection, with both interceptors attached.
    /// Tests use a fresh context to read what an earlier one saved, without tracked entities in the
    /// way.
    /// </summary>
    public AppDbContext NewContext() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseSqlite(_connection)
        .AddInterceptors(new IdentityInsertInterceptor(), new IdentityColumnInterceptor())
        .Options);

    /// <summary>
    /// A SyncClient as SyncClientBootstrapper builds it, with the store identity that the
    /// database's extended properties give on SQL Server.
    /// </summary>
    public SyncClient.SyncClient NewClient(AppDbContext context, string? endpoint = null)
    {
        // The settings carry the endpoint and the credentials. The endpoint argument lets a test
        // point the client at a server other than the head-office replacement.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SyncWebApiEndpoint"] = endpoint ?? Endpoint,
            ["WebApiUsername"] = "sync",
            ["WebApiPassword"] = "sync"
        }).Build();
        // The mapper loads every AutoMapper profile found in the SyncClient assembly, so mappings
        // match what the client uses.
        var mapper = new MapperConfiguration(c => c.AddMaps(typeof(SyncClient.SyncClient).Assembly)).CreateMapper();
        // Every entry the client logs lands in Log, where tests look for it by text.
        var loggerFactory = LoggerFactory.Create(b => b.AddProvider(new ListLoggerProvider(Log)));
        var client = new SyncClient.SyncClient(context, configuration, mapper, loggerFactory.CreateLogger<SyncClient.SyncClient>());
        client.storeId = StoreId;
        client.cashRegister = CashRegister;
        return client;
    }

    /// <summary>
    /// Runs the catalogue's explicit operation of that name, as the window runs it.
    /// </summary>
    public Task RunExplicitOperation(AppDbContext context, string name) =>
        SyncClient.SyncOperationCatalog.ExplicitOperations.Single(x => x.Name == name).ExecuteAsync(NewClient(context));

    /// <summary>
    /// Each anonymous row is turned into a JSON object with System.Text.Json's default options,
    /// which keep property names as written. The rows are then handed to Hq.Set under the table
    /// name.
    /// </summary>
    public void Seed(string table, params object[] rows) =>
        Hq.Set(table, rows.Select(r => (JsonObject)System.Text.Json.JsonSerializer.SerializeToNode(r)!));

    public async ValueTask DisposeAsync()
    {
        // The server is stopped first, then the connection is closed, which discards the in-memory
        // database.
        await _server.DisposeAsync();
        await _connection.DisposeAsync();
    }

    /// <summary>
    /// SQLite takes explicit key values anyway, so SET IDENTITY_INSERT is answered as done.
    /// </summary>
    private sealed class IdentityInsertInterceptor : DbCommandInterceptor
    {
        /// <summary>
        /// A command starting with SET IDENTITY_INSERT, after leading spaces and in any case, is
        /// never sent to SQLite. It is reported as done with 0 rows affected. Every other command
        /// passes through unchanged.
        /// </summary>
        public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result) =>
            IsIdentityInsert(command) ? InterceptionResult<int>.SuppressWithResult(0) : result;

        /// <summary>
        /// The async path reuses the synchronous check, since that check only reads the command
        /// text.
        /// </summary>
        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(NonQueryExecuting(command, eventData, result));

        private static bool IsIdentityInsert(DbCommand command) =>
            command.CommandText.TrimStart().StartsWith("SET IDENTITY_INSERT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// SQLite assigns values only to an INTEGER PRIMARY KEY. An identity column outside the key
    /// (PurchaseOrders.PurchaseOrderId), which SQL Server assigns, is given the next value of its
    /// column here.
    /// </summary>
    private sealed class IdentityColumnInterceptor : SaveChangesInterceptor
    {
        /// <summary>
        /// For every added entity, each property generated on add that is not part of the primary
        /// key gets the column's maximum plus one, provided it still holds a temporary value or 0.
        /// For example, with PurchaseOrderId values 3 and 5 stored and two new orders, the query
        /// returns 5 and the orders get 6 and 7.
        /// </summary>
        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            var context = eventData.Context!;
            var assigned = new Dictionary<string, int>();
            foreach (var property in context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added).SelectMany(e => e.Properties)
                         .Where(p => p.Metadata.ValueGenerated == ValueGenerated.OnAdd && !p.Metadata.IsPrimaryKey() && (p.IsTemporary || Equals(p.CurrentValue, 0))))
            {
                // The query text also serves as the cache key. Each column is therefore queried
                // once per save, and later rows continue from the cached value. COALESCE makes an
                // empty table start at 1.
                var maxQuery = $"SELECT COALESCE(MAX(\"{property.Metadata.GetColumnName()}\"), 0) FROM \"{property.Metadata.DeclaringType.GetTableName()}\"";
                if (!assigned.TryGetValue(maxQuery, out var last))
                {
                    using var command = context.Database.GetDbConnection().CreateCommand();
                    // Enlisting in the current transaction, if there is one, lets the query run on
                    // the connection that transaction holds and see rows it has already written.
                    command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                    command.CommandText = maxQuery;
                    last = Convert.ToInt32(command.ExecuteScalar());
                }

                assigned[maxQuery] = ++last;
                property.CurrentValue = last;
                // Clearing IsTemporary makes EF send the assigned value instead of treating it as
                // a placeholder.
                property.IsTemporary = false;
            }

            return result;
        }

        /// <summary>
        /// The async override calls the synchronous one, so the MAX queries run synchronously.
        /// </summary>
        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(SavingChanges(eventData, result));
    }

    /// <summary>
    /// One object acts as both provider and logger for every category. It appends each entry as the
    /// level, a colon and the message, followed by the exception message when there is one. Tests
    /// match entries by that prefix, such as "Error: ".
    /// </summary>
    private sealed class ListLoggerProvider(List<string> log) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The lock is needed because the client may log from several threads into the same
            // list.
            lock (log)
            {
                log.Add($"{logLevel}: {formatter(state, exception)}{(exception == null ? "" : " " + exception.Message)}");
            }
        }

        public void Dispose()
        {
        }
    }
}
