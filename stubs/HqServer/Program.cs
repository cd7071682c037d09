// A small working replacement of the head-office web API that Sync Client talks to, for trying
// the client and for its tests on a machine without head office. It keeps rows per table in
// memory, loaded from <Table>.json files of a data folder and its subfolders, and answers the
// calls the client makes: GET a table (filtered by lastUpdateTime, paged by top/skip),
// Server/Time, Contacts/SyncIn, PriceListDetails/{id}, {Table}/Ids, and POST of one row. Basic
// credentials are checked against HqServer:Username/Password (default sync/sync).
//
//   dotnet run --project stubs/HqServer -- --urls http://127.0.0.1:5080 stubs/HqServer/data
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace HqServer;

public static class HqApi
{
    public static void Main(string[] args)
    {
        var dataFolder = args.FirstOrDefault(a => !a.StartsWith("--") && Directory.Exists(a)) ?? "data";
        Create(args, new TableStore(dataFolder)).Run();
    }

    public static WebApplication Create(string[] args, TableStore store)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var username = app.Configuration["HqServer:Username"] ?? "sync";
        var password = app.Configuration["HqServer:Password"] ?? "sync";

        app.Use(async (context, next) =>
        {
            if (!HasCredentials(context.Request, username, password))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic";
                return;
            }

            await next();
        });

        app.MapGet("/api/Server/Time", () => Results.Json(DateTime.Now));

        app.MapGet("/api/Contacts/SyncIn", (DateTime? lastSyncTime, Guid? lastContactId, int? pageSize) =>
        {
            var after = lastSyncTime ?? DateTime.MinValue;
            var afterId = lastContactId ?? Guid.Empty;
            var rows = store.Rows("Contacts")
                .Select(row => (Row: row, Time: TableStore.UpdateTime(row) ?? DateTime.MinValue, Id: row["ContactId"]?.GetValue<Guid>() ?? Guid.Empty))
                .Where(x => x.Time > after || (x.Time == after && x.Id.CompareTo(afterId) > 0))
                .OrderBy(x => x.Time).ThenBy(x => x.Id)
                .Take(pageSize ?? 10000)
                .Select(x => x.Row);
            return Results.Json(new JsonArray(rows.Select(r => r.DeepClone()).ToArray()));
        });

        app.MapGet("/api/PriceListDetails/{priceListId:int}", (int priceListId) =>
            Results.Json(new JsonArray(store.Rows("PriceListDetails")
                .Where(row => (int?)row["PriceListId"] == priceListId)
                .Select(row => row.DeepClone()).ToArray())));

        app.MapGet("/api/{table}/Ids", (string table) =>
            Results.Json(store.Rows(table).Select(row => row[TableStore.KeyName(table)]?.DeepClone()).ToArray()));

        app.MapGet("/api/{**table}", (string table, DateTime? lastUpdateTime, int? top, int? skip) =>
        {
            IEnumerable<JsonObject> rows = store.Rows(table);
            if (lastUpdateTime.HasValue)
            {
                rows = rows.Where(row => TableStore.UpdateTime(row) >= lastUpdateTime.Value);
            }

            rows = rows.Skip(skip ?? 0);
            if (top.HasValue)
            {
                rows = rows.Take(top.Value);
            }

            return Results.Json(new JsonArray(rows.Select(r => r.DeepClone()).ToArray()));
        });

        app.MapPost("/api/{**table}", async (string table, HttpRequest request) =>
        {
            if (await JsonNode.ParseAsync(request.Body) is not JsonObject row)
            {
                return Results.BadRequest("The body must be one JSON object.");
            }

            // A row whose key the table already holds was sent before: it is refused.
            return store.TryAdd(table, row)
                ? Results.Ok()
                : Results.Conflict($"{table} already holds this {TableStore.KeyName(table)}.");
        });

        return app;
    }

    private static bool HasCredentials(HttpRequest request, string username, string password)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header)
            || header.Scheme != "Basic" || header.Parameter == null)
        {
            return false;
        }

        try
        {
            return Encoding.ASCII.GetString(Convert.FromBase64String(header.Parameter)) == $"{username}:{password}";
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>
/// Rows per table name, any letter case.
/// </summary>
public sealed class TableStore
{
    private readonly ConcurrentDictionary<string, List<JsonObject>> _tables = new(StringComparer.OrdinalIgnoreCase);

    public TableStore(string? dataFolder = null)
    {
        if (dataFolder == null)
        {
            return;
        }

        // A subfolder's file serves a nested route: Movements/ExternalMovements.json is the table
        // "Movements/ExternalMovements".
        foreach (var file in Directory.GetFiles(dataFolder, "*.json", SearchOption.AllDirectories))
        {
            var rows = JsonNode.Parse(File.ReadAllText(file)) as JsonArray
                ?? throw new InvalidDataException($"{file} must hold a JSON array of rows.");
            var table = Path.ChangeExtension(Path.GetRelativePath(dataFolder, file), null).Replace('\\', '/');
            Set(table, rows.OfType<JsonObject>());
        }
    }

    public void Set(string table, IEnumerable<JsonObject> rows)
    {
        _tables[table] = rows.Select(row => (JsonObject)row.DeepClone()).ToList();
    }

    public IReadOnlyList<JsonObject> Rows(string table)
    {
        var rows = _tables.GetOrAdd(table, _ => new List<JsonObject>());
        lock (rows)
        {
            return rows.ToList();
        }
    }

    public bool TryAdd(string table, JsonObject row)
    {
        var rows = _tables.GetOrAdd(table, _ => new List<JsonObject>());
        var key = KeyName(table);
        lock (rows)
        {
            if (row[key] != null && rows.Any(existing => JsonNode.DeepEquals(existing[key], row[key])))
            {
                return false;
            }

            rows.Add(row);
            return true;
        }
    }

    /// <summary>
    /// The key of a table's rows: its last path segment, singular, with "Id" (Receipts: ReceiptId,
    /// Currencies: CurrencyId).
    /// </summary>
    public static string KeyName(string table)
    {
        var name = table.Split('/', '\\').Last();
        if (name.EndsWith("HQR", StringComparison.Ordinal))
        {
            name = name[..^3];
        }

        if (name.EndsWith("ies", StringComparison.Ordinal))
        {
            return name[..^3] + "yId";
        }

        return (name.EndsWith('s') ? name[..^1] : name) + "Id";
    }

    /// <summary>
    /// A row's update time: LastUpdateTime, else ModifyTime.
    /// </summary>
    public static DateTime? UpdateTime(JsonObject row)
    {
        var value = (row["LastUpdateTime"] ?? row["ModifyTime"])?.GetValue<string>();
        return value == null ? null : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }
}
