/*
 * Pins the selection rules of the outbound jobs: which movements, receipts, delivery documents,
 * work orders and entrance-goods records go to head office and which are held back. Each test
 * seeds one eligible row beside rows that each break exactly one rule, runs a single job against
 * the fake head office of SyncHarness, then checks the posted rows, the transfer stamps written
 * back locally and the log. Styles and movements come from the helpers of SyncOutTests, so
 * MatchedStyle maps to a head-office code and UnmatchedStyle does not.
 */
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static SyncOutTests;

public class SyncOutRulesTests
{
    /// <summary>
    /// Builds a certified and received document with one detail line, the state in which it is
    /// eligible; tests clear or set one field to make it ineligible.
    /// </summary>
    private static DeliveryDocument NewDocument(int styleId, int storeId = SyncHarness.StoreId) => new()
    {
        DeliveryDocumentId = Guid.NewGuid(), StoreId = storeId, CertifyTime = DateTime.Today, ReceiveTime = DateTime.Today,
        DeliveryDocumentDetails = { new DeliveryDocumentDetail { DeliveryDocumentDetailsId = Guid.NewGuid(), StyleId = styleId } }
    };

    [Fact]
    public async Task Movements_selection_leaves_out_what_head_office_must_not_get_yet()
    {
        await using var harness = await SyncHarness.StartAsync();
        var sentContact = new Contact { ContactId = Guid.NewGuid(), TransferTime = DateTime.Today };
        var unsentContact = new Contact { ContactId = Guid.NewGuid() };
        // Each movement after this one breaks one rule: its contact not yet transferred, already
        // transferred, tied to a receipt, tied to a line of an uncertified document, another
        // store, or a company-created product.
        var eligible = NewMovement(MatchedStyle);
        eligible.RelatedClientId = sentContact.ContactId;
        var waitsForContact = NewMovement(MatchedStyle);
        waitsForContact.RelatedClientId = unsentContact.ContactId;
        var alreadySent = NewMovement(MatchedStyle);
        alreadySent.TransferredTime = DateTime.Today;
        var onReceipt = NewMovement(MatchedStyle);
        onReceipt.ReceiptId = 1;
        var onDeliveryLine = NewMovement(MatchedStyle);
        var unsentDocument = NewDocument(MatchedStyle);
        unsentDocument.CertifyTime = null;
        // The link goes through the detail id, so this movement is excluded because its document
        // is not certified, not because of its own fields.
        onDeliveryLine.DeliveryDocumentDetailsId = unsentDocument.DeliveryDocumentDetails.Single().DeliveryDocumentDetailsId;
        await using var context = harness.NewContext();
        await SeedStyles(context);
        context.Contacts.AddRange(sentContact, unsentContact);
        context.Receipts.Add(new Receipt { ReceiptId = 1, StoreId = SyncHarness.StoreId });
        context.DeliveryDocuments.Add(unsentDocument);
        context.Movements.AddRange(eligible, waitsForContact, alreadySent, onReceipt, onDeliveryLine,
            NewMovement(MatchedStyle, storeId: 8), NewMovement(CompanyStyle));
        await context.SaveChangesAsync();

        await harness.NewClient(context).SyncOutMovementsHQRMultimarca();

        // Single both proves that the six other movements were left out and returns the row to
        // compare.
        Assert.Equal(eligible.MovementId, Assert.Single(harness.Hq.Rows("MovementsHQR"))["MovementId"]!.GetValue<Guid>());
    }

    [Fact]
    public async Task A_receipt_with_only_company_products_or_of_another_store_is_not_sent()
    {
        await using var harness = await SyncHarness.StartAsync();
        var companyMovement = NewMovement(CompanyStyle);
        companyMovement.ReceiptId = 1;
        // Receipt 2 holds a matched movement but belongs to store 8, so it is left out by store,
        // while receipt 1 is left out because its only movement is on a company product.
        var otherStoreMovement = NewMovement(MatchedStyle, storeId: 8);
        otherStoreMovement.ReceiptId = 2;
        await using var context = harness.NewContext();
        await SeedStyles(context);
        context.Receipts.AddRange(
            new Receipt { ReceiptId = 1, StoreId = SyncHarness.StoreId },
            new Receipt { ReceiptId = 2, StoreId = 8 });
        context.Movements.AddRange(companyMovement, otherStoreMovement);
        await context.SaveChangesAsync();

        await harness.NewClient(context).SyncOutReceiptsMultimarca();

        Assert.Empty(harness.Hq.Rows("Receipts"));
        // A skipped receipt keeps TransferredTime null, so it stays a candidate for later runs.
        Assert.All(await context.Receipts.AsNoTracking().ToListAsync(), x => Assert.Null(x.TransferredTime));
        Assert.Contains("Information: Skipping receipt 1 because it has no HQ movements.", harness.Log);
    }

    [Fact]
    public async Task Delivery_documents_go_only_when_certified_received_and_all_styles_map_to_head_office()
    {
        await using var harness = await SyncHarness.StartAsync();
        var eligible = NewDocument(MatchedStyle);
        var notReceived = NewDocument(MatchedStyle);
        notReceived.ReceiveTime = null;
        var deleted = NewDocument(MatchedStyle);
        deleted.DeleteTime = DateTime.Today;
        var unmapped = NewDocument(UnmatchedStyle);
        await using var context = harness.NewContext();
        await SeedStyles(context);
        // The last document meets every rule except the store.
        context.DeliveryDocuments.AddRange(eligible, notReceived, deleted, unmapped, NewDocument(MatchedStyle, storeId: 8));
        await context.SaveChangesAsync();

        // Runs the job by its explicit-operation name, since it has no SyncOperation value.
        await harness.RunExplicitOperation(context, "SyncOutDeliveryDocumentsMultimarca");

        Assert.Equal(eligible.DeliveryDocumentId, Assert.Single(harness.Hq.Rows("DeliveryDocuments"))["DeliveryDocumentId"]!.GetValue<Guid>());
        var stamped = await context.DeliveryDocuments.AsNoTracking().Where(x => x.TransferTime != null).Select(x => x.DeliveryDocumentId).ToListAsync();
        // Only the posted document is stamped; the unmapped one is reported through the log
        // instead.
        Assert.Equal([eligible.DeliveryDocumentId], stamped);
        Assert.Contains(harness.Log, x => x.Contains($"Missing or invalid ExternalCode for local StyleId {UnmatchedStyle} in DeliveryDocumentDetail."));
    }

    [Fact]
    public async Task A_work_order_goes_once_its_creating_contact_has_gone()
    {
        await using var harness = await SyncHarness.StartAsync();
        var sentContact = new Contact { ContactId = Guid.NewGuid(), TransferTime = DateTime.Today };
        var unsentContact = new Contact { ContactId = Guid.NewGuid() };
        await using var context = harness.NewContext();
        context.Contacts.AddRange(sentContact, unsentContact);
        // Order 3 has no creating contact and names the store only as the delivery store, yet it
        // is sent; order 2 waits until its contact has a TransferTime.
        context.Orders.AddRange(
            new Order { OrderId = 1, CreateStoreId = SyncHarness.StoreId, CreateContactId = sentContact.ContactId },
            new Order { OrderId = 2, CreateStoreId = SyncHarness.StoreId, CreateContactId = unsentContact.ContactId },
            new Order { OrderId = 3, DeliveryStoreId = SyncHarness.StoreId });
        await context.SaveChangesAsync();

        await harness.RunExplicitOperation(context, "SyncOutWorkOrders");

        // Orders are posted with the default (camel-case) JSON names.
        Assert.Equal([1, 3], harness.Hq.Rows("Orders").Select(x => (int)x["orderId"]!).Order());
    }

    [Fact]
    public async Task An_accepted_entrance_goods_order_is_not_sent_again()
    {
        await using var harness = await SyncHarness.StartAsync();
        await using (var seed = harness.NewContext())
        {
            seed.EntranceGoods.Add(new EntranceGood { EntranceGoodsId = Guid.NewGuid(), StoreId = SyncHarness.StoreId, SourceSupplierId = 1, CertifyTime = DateTime.Today });
            await seed.SaveChangesAsync();
        }

        // Each run gets a new context, so the second run can only skip the order through what the
        // first one saved to the database.
        for (var run = 0; run < 2; run++)
        {
            await using var context = harness.NewContext();
            await harness.RunExplicitOperation(context, "SyncOutEntranceGoodsOrders");
        }

        // One row after two runs means the first run's outcome keeps the order out of the second
        // selection.
        Assert.Single(harness.Hq.Rows("EntranceGoods/Orders"));
    }

    [Fact]
    public async Task A_multimarca_receipt_head_office_accepted_is_not_sent_again()
    {
        await using var harness = await SyncHarness.StartAsync();
        // Both records are certified and their delivery document is already transferred; they
        // differ only in ReceiveTime.
        EntranceGood Receipt(DateTime? receiveTime) => new()
        {
            EntranceGoodsId = Guid.NewGuid(), StoreId = 1, CertifyTime = DateTime.Today, ReceiveTime = receiveTime,
            DeliveryDocument = new DeliveryDocument { DeliveryDocumentId = Guid.NewGuid(), StoreId = 1, TransferTime = DateTime.Today }
        };
        var pending = Receipt(null);
        await using var context = harness.NewContext();
        context.EntranceGoods.AddRange(pending, Receipt(DateTime.Today));
        await context.SaveChangesAsync();

        await harness.NewClient(context).SyncOutEntranceGoodsMultimarca();

        // Only the record with no ReceiveTime is posted; the one whose ReceiveTime is set is left
        // out.
        Assert.Equal(pending.EntranceGoodsId, Assert.Single(harness.Hq.Rows("EntranceGoods"))["EntranceGoodsId"]!.GetValue<Guid>());
    }
}
