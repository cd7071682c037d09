/*
 * Runs the whole SyncInPos operation against seeded head-office tables. It checks what lands in
 * the SQLite shop database, what is logged, and which ApplicationLog texts reach head office. It
 * also checks that a second run with unchanged server times does not download a table again.
 */
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using SyncClient;
using Xunit;

public class SyncInPosTests
{
    /// <summary>
    /// This is the head-office LastUpdateTime for every queued table. The second run sees the same
    /// time, so no table looks stale.
    /// </summary>
    private static readonly DateTime ServerTime = new(2026, 3, 1, 8, 30, 0);

    private static async Task RunSyncInPos(SyncHarness harness)
    {
        await using var context = harness.NewContext();
        // Each run gets its own context, so the client starts with no entities tracked from
        // seeding or from the previous run.
        await SyncOperationCatalog.Get(SyncOperation.SyncInPos).ExecuteAsync(harness.NewClient(context));
    }

    [Fact]
    public async Task SyncInPos_pulls_head_office_tables_into_the_shop_database_and_reports_back()
    {
        await using var harness = await SyncHarness.StartAsync();
        // Only these three tables are listed in TableUpdates. Products, Styles, Translations and
        // Contacts are not listed, yet the assertions below show they are still processed.
        harness.Seed("TableUpdates",
            new { TableName = "Currencies", LastUpdateTime = ServerTime, DownloadOrder = 1 },
            new { TableName = "Materials", LastUpdateTime = ServerTime, DownloadOrder = 2 },
            new { TableName = "Stores", LastUpdateTime = ServerTime, DownloadOrder = 3 });
        harness.Seed("Currencies", new { CurrencyId = 1 }, new { CurrencyId = 2 });
        harness.Seed("Materials", new { MaterialId = 4, Name = "Cotton" });
        harness.Seed("Stores", new { StoreId = SyncHarness.StoreId, CompanyId = 3 }, new { StoreId = 8, CompanyId = 3 });
        harness.Seed("Products", new { ProductId = "900", Name = "Shirt", ModifyTime = ServerTime });
        harness.Seed("Styles", new { StyleId = 5120, ProductId = "900", ModifyTime = ServerTime });
        // This translates Material 4's name. The stored material is expected to carry "Cotone"
        // rather than the downloaded "Cotton".
        harness.Seed("Translations", new { TranslationId = 1, Category = "Materials", Key = "4", Name = "Cotone" });
        harness.Seed("Contacts", new { ContactId = Guid.NewGuid(), LastUpdateTime = ServerTime, FidelityCard = new { } });
        await using (var context = harness.NewContext())
        {
            // The local product's ExternalCode matches head-office ProductId 900. The sync must
            // rename A1 in place instead of adding a product, and must attach head-office style
            // 5120 to A1.
            context.Products.Add(new Product { ProductId = "A1", ExternalCode = "900", Name = "Old name" });
            await context.SaveChangesAsync();
        }

        await RunSyncInPos(harness);

        await using (var context = harness.NewContext())
        {
            // Only Currencies 1 and 2 exist at this point. This is the baseline the second run
            // must leave unchanged.
            Assert.Equal([1, 2], await context.Set<Currency>().Select(x => x.CurrencyId).OrderBy(x => x).ToListAsync());
            Assert.Equal(2, await context.Set<Store>().CountAsync());
            Assert.Equal("Cotone", (await context.Set<Material>().SingleAsync()).Name);
            Assert.Equal("Shirt", (await context.Products.SingleAsync()).Name);
            var style = await context.Styles.SingleAsync();
            // The style keeps its head-office id as ExternalCode "5120", and its product is the
            // local id A1, not 900.
            Assert.Equal(("5120", "A1"), (style.ExternalCode, style.ProductId));
            Assert.Equal(ServerTime, (await context.TableUpdates.SingleAsync(x => x.TableName == "Currencies")).LastUpdateTime);
            // Every application log row saved locally ends with a TransferTime. Head office's
            // ApplicationLog holds the same run's start, end and error texts.
            Assert.All(await context.ApplicationLogs.ToListAsync(), x => Assert.NotNull(x.TransferTime));
        }

        // Contacts are saved through SqlBulkCopy, which only SQL Server runs: the step logs its
        // failure and the job goes on.
        Assert.Contains(harness.Log, x => x.StartsWith("Error: Failed to sync contacts and fidelity cards"));
        var sentLogs = harness.Hq.Rows("ApplicationLog").Select(x => (string?)x["Text"]).ToList();
        Assert.Equal("SyncIn Started", sentLogs.First());
        Assert.Contains("SyncIn Ended", sentLogs);
        Assert.Contains(sentLogs, x => x!.StartsWith("Error during SyncIn for ContactsAndFidelityCards"));

        // Same server time on the second run: the table is not downloaded again.
        harness.Seed("Currencies", new { CurrencyId = 1 }, new { CurrencyId = 2 }, new { CurrencyId = 3 });
        // Head office now offers a third currency, but the queued time has not moved, so the local
        // count must stay at 2.
        await RunSyncInPos(harness);

        await using (var context = harness.NewContext())
        {
            Assert.Equal(2, await context.Set<Currency>().CountAsync());
        }
    }
}
