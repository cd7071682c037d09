/*
 * Checks single rules of the SyncClient's download path one at a time. It covers paging in
 * GetBigDtos, which tables GetTableUpdates queues, and how products, purchase orders, containers
 * and price lists are matched to local rows. It also checks that a failed download neither marks
 * its table done nor empties local data. Most tests start a harness, seed head-office tables and
 * local rows, run one explicit operation or client method, and then read SQLite through a fresh or
 * untracked query.
 */
using Dtos;
using Entities.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Xunit;

public class SyncInRulesTests
{
    [Fact]
    public async Task GetBigDtos_pages_until_a_short_page()
    {
        await using var harness = await SyncHarness.StartAsync();
        // The next test shows a full page is 1000 rows. So 2000 rows make two full pages, and the
        // client must go on until a page comes back short. The exact sequence 1 to 2000 shows that
        // no page was skipped or fetched twice.
        harness.Seed("Currencies", Enumerable.Range(1, 2000).Select(i => (object)new { CurrencyId = i }).ToArray());
        await using var context = harness.NewContext();

        var dtos = await harness.NewClient(context).GetBigDtos<CurrencyDto, Currency>("Currencies");

        Assert.Equal(Enumerable.Range(1, 2000), dtos.Select(x => x.CurrencyId));
    }

    [Fact]
    public async Task GetBigDtos_stops_on_an_oversize_page_or_404_and_rethrows_other_errors()
    {
        await using var harness = await SyncHarness.StartAsync();
        // This counts every request to the second server, so the assertions can tell how many
        // pages each call fetched.
        var requests = 0;
        // A bare server of its own lets each endpoint answer in a way the head-office replacement
        // does not.
        var server = WebApplication.CreateBuilder().Build();
        server.Urls.Add("http://127.0.0.1:0");
        server.Use((context, next) => { requests++; return next(context); });
        // A single answer of 1001 rows is more than a full page. The client keeps all of them and
        // asks for nothing more.
        server.MapGet("/api/Oversize", () => Enumerable.Range(1, 1001).Select(i => new { CurrencyId = i }));
        // The request with skip 0 gets exactly one full page, so the client asks again. The 404 on
        // the next request ends paging with the 1000 rows already read.
        server.MapGet("/api/Ended", (int skip) => skip == 0
            ? Results.Json(Enumerable.Range(1, 1000).Select(i => new { CurrencyId = i }))
            : Results.NotFound());
        server.MapGet("/api/Broken", () => Results.StatusCode(500));
        await server.StartAsync();
        await using var context = harness.NewContext();
        var client = harness.NewClient(context, server.Urls.First() + "/api/");

        Assert.Equal(1001, (await client.GetBigDtos<CurrencyDto, Currency>("Oversize")).Count);
        // Oversize took a single request. Ended takes two more, bringing the count to 3.
        Assert.Equal(1, requests);
        Assert.Equal(1000, (await client.GetBigDtos<CurrencyDto, Currency>("Ended")).Count);
        Assert.Equal(3, requests);
        // A 500 is not treated as the end of the data: the error reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetBigDtos<CurrencyDto, Currency>("Broken"));
        await server.DisposeAsync();
    }

    [Fact]
    public async Task GetTableUpdates_queues_new_and_stale_tables_only()
    {
        await using var harness = await SyncHarness.StartAsync();
        var time = new DateTime(2026, 3, 1);
        // Stale is newer on head office than locally, Equal matches the local time, and Fresh has
        // no local row. FRESH differs from Fresh only in case and carries a later time. The last
        // name is blank.
        harness.Seed("TableUpdates",
            new { TableName = "Stale", LastUpdateTime = time },
            new { TableName = "Equal", LastUpdateTime = time },
            new { TableName = "Fresh", LastUpdateTime = time, DownloadOrder = 5 },
            new { TableName = "FRESH", LastUpdateTime = time.AddDays(1), DownloadOrder = 6 },
            new { TableName = " ", LastUpdateTime = time });
        await using var context = harness.NewContext();
        context.TableUpdates.AddRange(
            new TableUpdate { TableName = "Stale", LastUpdateTime = time.AddDays(-1) },
            new TableUpdate { TableName = "Equal", LastUpdateTime = time });
        await context.SaveChangesAsync();
        var client = harness.NewClient(context);

        await client.GetTableUpdates();

        // Lookups ignore case. Equal's times are the same, so it is not queued.
        Assert.True(client.IsTableUpdated("stale"));
        Assert.False(client.IsTableUpdated("equal"));
        Assert.True(client.IsTableUpdated("fresh"));
        var fresh = await context.TableUpdates.AsNoTracking().SingleAsync(x => x.TableName == "Fresh");
        // A newly seen table is stored with 1900-01-01 as its time until it is marked done, and it
        // keeps the first row's DownloadOrder of 5. Neither FRESH nor the blank name adds a row,
        // which leaves three.
        Assert.Equal((new DateTime(1900, 1, 1), 5), (fresh.LastUpdateTime, fresh.DownloadOrder));
        Assert.Equal(3, await context.TableUpdates.CountAsync());

        // Marking a queued table done stores the server's time, the one the first row gave.
        await client.MarkTableAsUpdated("fresh");
        Assert.Equal(time, (await context.TableUpdates.AsNoTracking().SingleAsync(x => x.TableName == "Fresh")).LastUpdateTime);
    }

    [Fact]
    public async Task A_head_office_product_without_id_is_skipped_and_the_others_are_saved()
    {
        await using var harness = await SyncHarness.StartAsync();
        var modifyTime = new DateTime(2026, 3, 1);
        // A blank head-office ProductId is skipped with a warning. Product 900 matches local A1
        // through ExternalCode.
        harness.Seed("Products", new { ProductId = " ", Name = "No id", ModifyTime = modifyTime }, new { ProductId = "900", Name = "Shirt", ModifyTime = modifyTime });
        await using var context = harness.NewContext();
        context.Set<Store>().Add(new Store { StoreId = SyncHarness.StoreId, CompanyId = 3 });
        context.Products.Add(new Product { ProductId = "A1", ExternalCode = "900", Name = "Old name" });
        await context.SaveChangesAsync();

        await harness.NewClient(context).SyncProductsForMultimarcaStore();

        // SingleAsync shows that no product was added for the blank id, and that 900 updated A1 in
        // place.
        Assert.Equal("Shirt", (await context.Products.AsNoTracking().SingleAsync()).Name);
        Assert.Contains("Warning: Skipping remote product with empty ProductId during multimarca sync.", harness.Log);
    }

    [Fact]
    public async Task SyncSmallTables3_takes_cluster_details_from_their_own_endpoint_and_lands_every_table()
    {
        await using var harness = await SyncHarness.StartAsync();
        var time = new DateTime(2026, 3, 1);
        // All five tables are queued. StoreClusterDetails is not listed, yet it must still be
        // filled, from its own endpoint.
        harness.Seed("TableUpdates",
            new[] { "Zones", "UnitsOfMeasure", "StoreClusters", "ContactClusters", "ProductAttributes9" }
                .Select(name => (object)new { TableName = name, LastUpdateTime = time }).ToArray());
        harness.Seed("Zones", new { ZoneId = 1 }, new { ZoneId = 2 });
        harness.Seed("UnitsOfMeasure", new { UnitOfMeasureId = 3 });
        harness.Seed("StoreClusters", new { StoreClusterId = 20, ClusterCategoryId = 1 }, new { StoreClusterId = 21, ClusterCategoryId = 1 });
        // One detail belongs to this store and one to store 8. Both are expected locally, so the
        // details are not filtered by store.
        harness.Seed("StoreClusterDetails",
            new { StoreClusterDetailId = 200, StoreClusterId = 20, StoreId = SyncHarness.StoreId },
            new { StoreClusterDetailId = 201, StoreClusterId = 21, StoreId = 8 });
        harness.Seed("ContactClusters", new { ContactClusterId = 4 });
        harness.Seed("ProductAttributes9", new { ProductAttribute9Id = 5, Name = "Fit" });
        await using var context = harness.NewContext();

        await harness.RunExplicitOperation(context, "SyncSmallTables3");

        var details = await context.StoreClusterDetails.AsNoTracking().OrderBy(x => x.StoreClusterDetailId).ToListAsync();
        // Keys 200 and 201 arrive unchanged from head office, and both stores' details are
        // present.
        Assert.Equal([(200L, 20, SyncHarness.StoreId), (201L, 21, 8)], details.Select(x => (x.StoreClusterDetailId, x.StoreClusterId, x.StoreId)));
        Assert.Equal(2, await context.Set<Zone>().CountAsync());
        Assert.Equal(1, await context.Set<UnitsOfMeasure>().CountAsync());
        Assert.Equal(1, await context.Set<ContactCluster>().CountAsync());
        Assert.Equal(1, await context.Set<ProductAttributes9>().CountAsync());
    }

    [Fact]
    public async Task SyncSmallTables1_lands_licences_by_store_and_till_and_the_table_after_them()
    {
        await using var harness = await SyncHarness.StartAsync();
        // Licenses and AlternativeAddresses are queued together. The same operation must land
        // both.
        harness.Seed("TableUpdates",
            new { TableName = "Licenses", LastUpdateTime = new DateTime(2026, 3, 1) },
            new { TableName = "AlternativeAddresses", LastUpdateTime = new DateTime(2026, 3, 1) });
        // The two licences share the store and differ only by till, and both are expected locally.
        harness.Seed("Licenses", new { StoreId = SyncHarness.StoreId, CashRegister = 1 }, new { StoreId = SyncHarness.StoreId, CashRegister = 2 });
        harness.Seed("AlternativeAddresses", new { AlternativeAddressId = 9 });
        await using var context = harness.NewContext();

        await harness.RunExplicitOperation(context, "SyncSmallTables1");

        var licences = await context.Set<License>().AsNoTracking().OrderBy(x => x.CashRegister).ToListAsync();
        Assert.Equal([(SyncHarness.StoreId, 1), (SyncHarness.StoreId, 2)], licences.Select(x => (x.StoreId, x.CashRegister)));
        Assert.Equal(9, (await context.Set<AlternativeAddress>().SingleAsync()).AlternativeAddressId);
    }

    [Fact]
    public async Task Multimarca_purchase_orders_land_with_their_plan_products_and_styles_and_are_updated_by_guid()
    {
        await using var harness = await SyncHarness.StartAsync();
        var firstTime = new DateTime(2026, 3, 1);
        object Order(int number, DateTime modifyTime) => new
        {
            PurchaseOrderId = 500 + number, PurchaseOrderGuid = new Guid(number, 0, 0, new byte[8]), StoreId = SyncHarness.StoreId,
            BuyerPlanId = 1, ModifyTime = modifyTime, BuyerPlan = new { BuyerPlanId = 1 },
            PurchaseOrderProducts = new[]
            {
                new
                {
                    // Product 900 and style 5120 are head-office codes. The local rows seeded
                    // below map them to product A1 and style 1 through ExternalCode.
                    PurchaseOrderProductId = 600 + number, PurchaseOrderProductGuid = new Guid(number, 1, 0, new byte[8]), PurchaseOrderId = 500 + number, ProductId = "900",
                    PurchaseOrderStyles = new[] { new { PurchaseOrderStyleId = 700 + number, PurchaseOrderStyleGuid = new Guid(number, 2, 0, new byte[8]), PurchaseOrderProductId = 600 + number, StyleId = 5120 } }
                }
            }
        };
        harness.Seed("PurchaseOrders", Order(1, firstTime), Order(2, firstTime));
        await using (var seed = harness.NewContext())
        {
            seed.Products.Add(new Product { ProductId = "A1", ExternalCode = "900" });
            seed.Styles.Add(new Style { StyleId = 1, ExternalCode = "5120", ProductId = "A1" });
            await seed.SaveChangesAsync();
        }

        await using (var context = harness.NewContext())
        {
            await harness.RunExplicitOperation(context, "SyncInPurchaseOrdersMultimarca");
        }

        // For the second run only order 1 has a later ModifyTime, while order 2 is sent unchanged.
        harness.Seed("PurchaseOrders", Order(1, firstTime.AddDays(1)), Order(2, firstTime));
        await using (var context = harness.NewContext())
        {
            await harness.RunExplicitOperation(context, "SyncInPurchaseOrdersMultimarca");
        }

        await using (var context = harness.NewContext())
        {
            var orders = await context.PurchaseOrders.OrderBy(x => x.ModifyTime).ToListAsync();
            // Exactly two orders remain. Order 1 was updated in place, with its new time, and
            // order 2 was not added a second time.
            Assert.Equal([firstTime, firstTime.AddDays(1)], orders.Select(x => x.ModifyTime));
            // Both orders point to BuyerPlan 1, which is stored once.
            Assert.Equal(1, await context.Set<BuyerPlan>().CountAsync());
            // The lines carry local ids, A1 and style 1, instead of head-office 900 and 5120.
            Assert.Equal(["A1", "A1"], await context.Set<PurchaseOrderProduct>().Select(x => x.ProductId).ToListAsync());
            Assert.Equal([1, 1], await context.Set<PurchaseOrderStyle>().Select(x => x.StyleId).ToListAsync());
        }
    }

    [Fact]
    public async Task A_containers_details_are_replaced_and_their_styles_mapped_to_local_ones()
    {
        await using var harness = await SyncHarness.StartAsync();
        harness.Seed("ProductContainers", new
        {
            ProductContainerId = 1, StoreId = SyncHarness.StoreId, ProductContainerTypeId = 1, ModifyTime = new DateTime(2026, 3, 1),
            ProductContainerDetails = new[]
            {
                new { ProductContainerRowId = 3, ProductContainerId = 1, StyleId = 5120 },
                new { ProductContainerRowId = 4, ProductContainerId = 1, StyleId = 7777 }
            }
        });
        // This is the watermark the run starts from, and the run must move it forward.
        var seededTime = new DateTime(2026, 1, 1);
        await using (var seed = harness.NewContext())
        {
            seed.Styles.Add(new Style { StyleId = 1, ExternalCode = "5120" });
            seed.Set<ProductContainerType>().Add(new ProductContainerType { ProductContainerTypeId = 1 });
            seed.ProductContainers.Add(new ProductContainer
            {
                ProductContainerId = 1, StoreId = SyncHarness.StoreId, ProductContainerTypeId = 1,
                ProductContainerDetails = { new ProductContainerDetail { ProductContainerRowId = 2, StyleId = 1 } }
            });
            seed.IntegrationTimestamps.Add(new IntegrationTimestamp { EntityName = "ProductContainers", Partner = "IPOS", Timestamp = seededTime, LastExecutionTime = seededTime });
            await seed.SaveChangesAsync();
        }

        await using var context = harness.NewContext();
        await harness.RunExplicitOperation(context, "SyncInProductContainersMultimarca");

        var details = await context.ProductContainerDetails.AsNoTracking().OrderBy(x => x.ProductContainerRowId).ToListAsync();
        Assert.Equal([(3, 1), (4, 0)], details.Select(x => (x.ProductContainerRowId, x.StyleId)));
        var timestamp = (await context.IntegrationTimestamps.AsNoTracking().SingleAsync(x => x.EntityName == "ProductContainers")).Timestamp;
        // The new watermark is later than the seeded one and no later than the first request for
        // ProductContainers.
        Assert.InRange(timestamp, seededTime.AddTicks(1), harness.FirstRequestTime("ProductContainers"));
    }

    [Fact]
    public async Task Only_the_changed_containers_details_are_replaced()
    {
        await using var harness = await SyncHarness.StartAsync();
        var changedTime = new DateTime(2026, 3, 1);
        // Container 2 changed and now has no lines; container 1 did not change.
        harness.Seed("ProductContainers", new
        {
            ProductContainerId = 2, StoreId = SyncHarness.StoreId, ProductContainerTypeId = 1, ModifyTime = changedTime,
            ProductContainerDetails = Array.Empty<object>()
        });
        await using (var seed = harness.NewContext())
        {
            seed.Set<ProductContainerType>().Add(new ProductContainerType { ProductContainerTypeId = 1 });
            seed.ProductContainers.AddRange(
                new ProductContainer
                {
                    ProductContainerId = 1, StoreId = SyncHarness.StoreId, ProductContainerTypeId = 1, ModifyTime = changedTime.AddDays(-1),
                    ProductContainerDetails = { new ProductContainerDetail { ProductContainerRowId = 2, StyleId = 1 } }
                },
                new ProductContainer
                {
                    ProductContainerId = 2, StoreId = SyncHarness.StoreId, ProductContainerTypeId = 1, ModifyTime = changedTime,
                    ProductContainerDetails = { new ProductContainerDetail { ProductContainerRowId = 3, StyleId = 1 } }
                });
            await seed.SaveChangesAsync();
        }

        await using var context = harness.NewContext();
        await harness.RunExplicitOperation(context, "SyncInProductContainers");

        var details = await context.ProductContainerDetails.AsNoTracking().OrderBy(x => x.ProductContainerRowId).ToListAsync();
        Assert.Equal([(2, 1)], details.Select(x => (x.ProductContainerRowId, x.ProductContainerId)));
    }

    [Fact]
    public async Task A_table_whose_download_fails_stays_queued_and_is_not_emptied_on_a_guess()
    {
        await using var harness = await SyncHarness.StartAsync();
        var time = new DateTime(2026, 3, 1);
        // Every table here gets a row below that cannot be saved. Banks is added as the one table
        // whose download succeeds.
        string[] failing = ["Currencies", "Companies", "Licenses", "SecuritySystemPermissions", "Time", "VoucherGenerators", "TileMenuStyles"];
        harness.Seed("TableUpdates", failing.Append("Banks").Select(name => (object)new { TableName = name, LastUpdateTime = time }).ToArray());
        harness.Seed("Banks", new { BankId = 1 });
        // Rows that do not read as their DTOs, and a time row that only SQL Server's bulk copy saves.
        harness.Seed("Currencies", new { CurrencyId = "one" });
        harness.Seed("Companies", new { CompanyId = "one" });
        harness.Seed("Licenses", new { StoreId = "one", CashRegister = 1 });
        harness.Seed("SecuritySystemPermissions", new { Oid = "one" });
        harness.Seed("VoucherGenerators", new { VoucherGeneratorId = "one" });
        harness.Seed("TileMenuStyles", new { TileMenuStyleId = "one" });
        harness.Seed("Time", new { PkDate = time });
        await using (var seed = harness.NewContext())
        {
            // This local tile menu style must survive its failed multimarca download.
            seed.TileMenuStyles.Add(new TileMenuStyle { TileMenuStyleId = 5 });
            await seed.SaveChangesAsync();
        }

        await using var context = harness.NewContext();
        // One context serves all five operations in turn, so a failure in one must not stop the
        // later ones from running.
        foreach (var operation in new[] { "SyncSmallTables1", "SyncSmallTables2", "SyncSmallTables3", "SyncVoucherGenerationsMultimarca", "SyncTileMenuStyleMultimarca" })
        {
            await harness.RunExplicitOperation(context, operation);
        }

        var marked = await context.TableUpdates.AsNoTracking().ToDictionaryAsync(x => x.TableName, x => x.LastUpdateTime);
        // Banks is marked with the server time. Every failing table except TileMenuStyles is
        // checked to still hold 1900-01-01, the time it was queued with.
        Assert.Equal(time, marked["Banks"]);
        Assert.All(failing.Where(x => x != "TileMenuStyles"), name => Assert.Equal(new DateTime(1900, 1, 1), marked[name]));
        // The multimarca styles are only replaced once their download succeeded.
        Assert.Equal(5, (await context.TileMenuStyles.AsNoTracking().SingleAsync()).TileMenuStyleId);
    }

    [Fact]
    public async Task Tile_menu_styles_are_kept_while_head_office_reports_no_change()
    {
        await using var harness = await SyncHarness.StartAsync();
        // Head office has style 6 but no TableUpdates row, so the client sees no change.
        harness.Seed("TileMenuStyles", new { TileMenuStyleId = 6 });
        await using var context = harness.NewContext();
        context.TileMenuStyles.Add(new TileMenuStyle { TileMenuStyleId = 5 });
        await context.SaveChangesAsync();

        await harness.RunExplicitOperation(context, "SyncTileMenuStyle");

        // Local style 5 is still the only one.
        Assert.Equal(5, (await context.TileMenuStyles.AsNoTracking().SingleAsync()).TileMenuStyleId);
    }

    [Fact]
    public async Task Layouts_are_saved_only_with_their_store_layouts()
    {
        await using var harness = await SyncHarness.StartAsync();
        harness.Seed("Layouts", new { LayoutId = 1, LastUpdateTime = new DateTime(2026, 3, 1) });
        // The store layout's id is not a number. Because its download fails, the layout must not
        // be saved on its own.
        harness.Seed("StoreLayouts", new { StoreLayoutId = "one", LastUpdateTime = new DateTime(2026, 3, 1) });
        await using var context = harness.NewContext();

        await harness.RunExplicitOperation(context, "SyncLayouts");

        Assert.Empty(await context.Layouts.ToListAsync());
    }

    [Fact]
    public async Task A_price_list_with_an_unknown_product_is_not_saved()
    {
        await using var harness = await SyncHarness.StartAsync();
        harness.Seed("PriceLists", new { PriceListId = 1 });
        // Detail 11 names product ZZ, which does not exist locally. The whole list is then left
        // out: header and both details, including the valid detail 10.
        harness.Seed("PriceListDetails",
            new { PriceListDetailId = 10, PriceListId = 1, ProductId = "A1" },
            new { PriceListDetailId = 11, PriceListId = 1, ProductId = "ZZ" });
        await using var context = harness.NewContext();
        context.Set<Store>().Add(new Store { StoreId = SyncHarness.StoreId, CompanyId = 3 });
        context.Products.Add(new Product { ProductId = "A1" });
        await context.SaveChangesAsync();

        await harness.RunExplicitOperation(context, "SyncInPriceLists");

        Assert.Empty(await context.Set<PriceListsDetail>().ToListAsync());
        Assert.Empty(await context.Set<PriceList>().ToListAsync());
    }

    [Fact]
    public async Task Multimarca_price_list_details_skip_blank_products_and_the_watermark_is_the_runs_start()
    {
        await using var harness = await SyncHarness.StartAsync();
        harness.Seed("PriceLists", new { PriceListId = 1, Code = "L1" });
        // Detail 10 names head-office product 900, which maps to local A1 through ExternalCode.
        // Detail 11's blank product is skipped.
        harness.Seed("PriceListDetails",
            new { PriceListDetailId = 10, PriceListId = 1, ProductId = "900" },
            new { PriceListDetailId = 11, PriceListId = 1, ProductId = " " });
        await using var context = harness.NewContext();
        context.Set<Store>().Add(new Store { StoreId = SyncHarness.StoreId, CompanyId = 3 });
        context.Products.Add(new Product { ProductId = "A1", ExternalCode = "900" });
        await context.SaveChangesAsync();

        await harness.RunExplicitOperation(context, "SyncInPriceListsMultimarca");

        var detail = await context.Set<PriceListsDetail>().AsNoTracking().SingleAsync();
        // The detail's ExternalCode holds head-office detail id 10 as a string.
        Assert.Equal(("A1", "10"), (detail.ProductId, detail.ExternalCode));
        var watermark = (await context.IntegrationTimestamps.AsNoTracking().SingleAsync(x => x.EntityName == "PriceListDetails")).Timestamp;
        // The watermark, in UTC, is no later than the first request for list 1's details. So it is
        // taken when the run begins, not when it ends, and details are requested one list id at a
        // time.
        Assert.True(watermark.ToUniversalTime() <= harness.FirstRequestTime("PriceListDetails/1"));
    }
}
