/*
 * Runs SyncOutPos, SyncOutSS and MasterSync end to end through the catalog against a fresh
 * SyncHarness, checking both what head office receives and what is stamped locally. It also holds
 * the style seed and movement builder that SyncOutRulesTests imports statically. Data is seeded in
 * one context and checked in another, so every assertion reads what was saved to the database
 * rather than tracked entities.
 */
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using SyncClient;
using Xunit;

public class SyncOutTests
{
    /// <summary>
    /// MatchedStyle carries ExternalCode 5120, which is the StyleId head office should receive;
    /// UnmatchedStyle has no code; CompanyStyle belongs to product C1, which has CreateCompanyId
    /// set.
    /// </summary>
    internal const int MatchedStyle = 1;
    internal const int UnmatchedStyle = 2;
    internal const int CompanyStyle = 3;

    /// <summary>
    /// Styles of the shop: one that head office knows as style 5120, one with no head-office
    /// code, and one whose product a company created.
    /// </summary>
    internal static async Task SeedStyles(AppDbContext context)
    {
        context.Products.AddRange(
            new Product { ProductId = "A1", ExternalCode = "900" },
            new Product { ProductId = "C1", CreateCompanyId = 4 });
        context.Styles.AddRange(
            new Style { StyleId = MatchedStyle, ExternalCode = "5120", ProductId = "A1" },
            new Style { StyleId = UnmatchedStyle, ProductId = "A1" },
            new Style { StyleId = CompanyStyle, ExternalCode = "6000", ProductId = "C1" });
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Every other field keeps its default, so the movement is untransferred and on no receipt
    /// until a test sets them.
    /// </summary>
    internal static Movement NewMovement(int styleId, int storeId = SyncHarness.StoreId) =>
        new() { MovementId = Guid.NewGuid(), StoreId = storeId, StyleId = styleId };

    private static async Task Run(SyncHarness harness, SyncOperation operation)
    {
        await using var context = harness.NewContext();
        // Goes through the catalog entry rather than the client method, so the test covers the
        // same dispatch an operation name takes.
        await SyncOperationCatalog.Get(operation).ExecuteAsync(harness.NewClient(context));
    }

    [Fact]
    public async Task SyncOutPos_posts_and_stamps_the_shops_movements_receipts_and_sessions()
    {
        await using var harness = await SyncHarness.StartAsync();
        var sent = NewMovement(MatchedStyle);
        // Has no head-office style code, so it is skipped with a warning and left unstamped.
        var unmatched = NewMovement(UnmatchedStyle);
        var receiptMovement = NewMovement(MatchedStyle);
        receiptMovement.ReceiptId = 10;
        // The receipt holds only this movement, so its posted TotalAmount must be exactly 12.5.
        receiptMovement.NetRowValueVatIncluded = 12.5m;
        var refusedMovement = NewMovement(MatchedStyle);
        refusedMovement.ReceiptId = 11;
        await using (var context = harness.NewContext())
        {
            await SeedStyles(context);
            context.Receipts.AddRange(
                new Receipt { ReceiptId = 10, StoreId = SyncHarness.StoreId },
                new Receipt { ReceiptId = 11, StoreId = SyncHarness.StoreId });
            context.Movements.AddRange(sent, unmatched, receiptMovement, refusedMovement);
            context.Sessions.Add(new Session { SessionId = 3 });
            await context.SaveChangesAsync();
        }

        // Head office already holds receipt 11, so it refuses it.
        harness.Seed("Receipts", new { ReceiptId = 11 });

        await Run(harness, SyncOperation.SyncOutPos);

        // Receipt movements travel inside their receipt, so MovementsHQR holds only the standalone
        // movement, with its StyleId translated from 1 to 5120.
        var movement = Assert.Single(harness.Hq.Rows("MovementsHQR"));
        Assert.Equal((sent.MovementId, 5120), (movement["MovementId"]!.GetValue<Guid>(), movement["StyleId"]!.GetValue<int>()));
        // Rows also includes the seeded receipt 11, so the posted receipt is picked by id.
        var receipt = harness.Hq.Rows("Receipts").Single(x => (int?)x["ReceiptId"] == 10);
        Assert.Equal(12.5m, receipt["TotalAmount"]!.GetValue<decimal>());
        Assert.Equal(receiptMovement.MovementId, receipt["Movements"]![0]!["MovementId"]!.GetValue<Guid>());
        Assert.Equal(3, Assert.Single(harness.Hq.Rows("SessionsHQR"))["SessionId"]!.GetValue<int>());

        await using (var context = harness.NewContext())
        {
            var stamped = await context.Movements.Where(x => x.TransferredTime != null).Select(x => x.MovementId).ToListAsync();
            // Neither the refused receipt's movement nor the unmatched one is stamped; only the
            // two that head office took are.
            Assert.Equal(new[] { sent.MovementId, receiptMovement.MovementId }.Order(), stamped.Order());
            Assert.Equal([10], await context.Receipts.Where(x => x.TransferredTime != null).Select(x => x.ReceiptId).ToListAsync());
            Assert.NotNull((await context.Sessions.SingleAsync()).TransferTime);
        }

        Assert.Contains(harness.Log, x => x.StartsWith("Warning: Skipping non-fidelity movement"));
        Assert.Contains(harness.Log, x => x.StartsWith("Error: Failed syncing receipt 11"));
    }

    [Fact]
    public async Task SyncOutSS_posts_and_stamps_contacts_and_delivery_documents()
    {
        await using var harness = await SyncHarness.StartAsync();
        var document = new DeliveryDocument
        {
            DeliveryDocumentId = Guid.NewGuid(), StoreId = SyncHarness.StoreId,
            CertifyTime = DateTime.Today, ReceiveTime = DateTime.Today
        };
        var detail = new DeliveryDocumentDetail { DeliveryDocumentDetailsId = Guid.NewGuid(), StyleId = MatchedStyle };
        var detailMovement = NewMovement(MatchedStyle);
        // The movement is reachable only through the detail, so saving the document saves it too.
        detail.MovementDeliveryDocumentDetails.Add(detailMovement);
        document.DeliveryDocumentDetails.Add(detail);
        var contact = new Contact { ContactId = Guid.NewGuid(), FullName1 = "Ada" };
        await using (var context = harness.NewContext())
        {
            await SeedStyles(context);
            context.DeliveryDocuments.Add(document);
            context.Contacts.Add(contact);
            context.ApplicationLogs.Add(new ApplicationLog { StoreId = SyncHarness.StoreId, Text = "till opened", IsOk = true });
            await context.SaveChangesAsync();
        }

        await Run(harness, SyncOperation.SyncOutSS);

        Assert.Equal("Ada", Assert.Single(harness.Hq.Rows("Contacts"))["FullName1"]!.GetValue<string>());
        var sentDetail = Assert.Single(harness.Hq.Rows("DeliveryDocuments"))["DeliveryDocumentDetails"]![0]!;
        Assert.Equal(5120, sentDetail["StyleId"]!.GetValue<int>());
        // The style code is translated in the nested movement as well as in the detail.
        Assert.Equal(5120, sentDetail["MovementDeliveryDocumentDetails"]![0]!["StyleId"]!.GetValue<int>());
        Assert.Equal("till opened", Assert.Single(harness.Hq.Rows("ApplicationLog"))["Text"]!.GetValue<string>());
        await using (var context = harness.NewContext())
        {
            Assert.NotNull((await context.Contacts.SingleAsync()).TransferTime);
            var stampedDocument = await context.DeliveryDocuments.SingleAsync();
            Assert.NotNull(stampedDocument.TransferTime);
            // The document and its movement share one stamp value, set in the same pass.
            Assert.Equal(stampedDocument.TransferTime, (await context.Movements.SingleAsync()).TransferredTime);
        }
    }

    [Fact]
    public async Task MasterSync_runs_inbound_then_both_outbound_jobs()
    {
        await using var harness = await SyncHarness.StartAsync();
        await using (var context = harness.NewContext())
        {
            context.Sessions.Add(new Session { SessionId = 1 });
            context.Contacts.Add(new Contact { ContactId = Guid.NewGuid() });
            await context.SaveChangesAsync();
        }

        await Run(harness, SyncOperation.MasterSync);

        var steps = new[] { "Information: Sync Ended.", "Information: Starting SyncOutPos", "Information: Starting SyncOutSS" }
            .Select(step => harness.Log.IndexOf(step)).ToList();
        // A missing message would give -1 and make the order check meaningless, so presence is
        // asserted first.
        Assert.DoesNotContain(-1, steps);
        // Sorted indexes equal to the originals mean inbound sync ends before SyncOutPos starts,
        // and SyncOutPos starts before SyncOutSS.
        Assert.Equal(steps.Order(), steps);
        Assert.Single(harness.Hq.Rows("SessionsHQR"));
        Assert.Single(harness.Hq.Rows("Contacts"));
    }
}
