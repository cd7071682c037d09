/*
 * Moves data between this store's database and a remote API reached through client. Transaction
 * signatures and work orders are posted out and stamped with a transfer time once a post succeeds.
 * Price lists, B2B and B2C price lists and their details are pulled in and upserted through the
 * shared SyncIn and UpsertDtos helpers, with two public entry points running that pull in a fixed
 * order, one of them for multimarca stores. For multimarca stores, remote product IDs must first
 * be resolved to local products by external code or product ID. All methods share the injected
 * context, mapper, logger, client and storeId, and several clear the EF change tracker between
 * steps.
 */
using AutoMapper;
using Dtos;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyncClient
{
    /// <summary>
    /// This class is responsible for:
    ///   - syncing in all the required data from HQ
    ///   - syncing out any data produced at the POSs 
    /// </summary>
    public partial class SyncClient
    {
        /// <summary>
        /// Posts every signature row whose TransferTime is still null and stamps TransferTime on
        /// each one the server accepts.
        /// </summary>
        private async Task SyncOutTransactionSignatures()
        {
            _logger.LogInformation("Starting SyncOutTransactionSignatures");

            // A null TransferTime marks a row as not yet sent, so rows stamped by an earlier run
            // are not posted again.
            var entities = await _context.TransactionsSignatures
                .Where(x => x.TransferTime == null)
                .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} transaction signatures");

            foreach (var entity in entities)
            {
                // Each signature has its own try, so a failed post or mapping only skips that row;
                // its TransferTime stays null and it is picked up on the next run.
                try
                {
                    // Map the entity to a DTO
                    var dto = _mapper.Map<TransactionsSignature>(entity);

                    // This JSON is built only for the debug log; PostAsJsonAsync serializes the
                    // DTO again with the same options.
                    string dtoJson = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(dtoJson);
                    // Send the DTO to the remote server
                    var response = await client.PostAsJsonAsync("TransactionSignatures", dto, _jsonOptions);

                    // Stamps are written by the single save after the loop, so if that save fails,
                    // none of this run's posted signatures are marked and all are posted again
                    // next time.
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"TransactionSignature with id:{dto.TransactionSignatureId} synced successfully.");

                        // Mark the entity as synced
                        entity.TransferTime = DateTime.Now;

                    }
                    else
                    {
                        // The server's error body is logged and the entity is left unstamped.
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }
            }

            // Save any changes to the entity
            await _context.SaveChangesAsync();

            _logger.LogInformation("Ended SyncOutTransactionSignatures");
        }

        /// <summary>
        /// Posts pending work orders for this store one by one and stamps each accepted order with
        /// TransferTime, saving after every success.
        /// </summary>
        private async Task SyncOutWorkOrders()
        {
            try
            {
                _logger.LogInformation("Starting SyncOut WorkOrders");
                // An order is pending when it has no TransferTime and its ReceivedState is null or
                // InProcess, and this store created it or delivers it. An order with a contact
                // whose TransferTime is null is held back until a later run has sent that contact.
                var orders = await _context.Orders
                    .Where(x => x.TransferTime == null && (x.ReceivedState == null || x.ReceivedState == (int)ReceivedStates.InProcess))
                    .Where(x => x.CreateStoreId == storeId || x.DeliveryStoreId == storeId)
                    .Where(x => x.CreateContact == null || x.CreateContact.TransferTime != null)
                    .Include(y => y.OrderActions)
                    .Include(z => z.OrderDetails)
                    .ToListAsync();

                var dtos = new List<OrderDto>();
                // AutoMapper fills the existing list from the tracked entities; the DTOs carry the
                // actions and details loaded by the Include calls.
                _mapper.Map(orders, dtos);
                foreach (OrderDto order in dtos)
                {
                    // Unlike the signature sync, these orders are posted without _jsonOptions, so
                    // they use the default JSON settings.
                    if (!(await client.PostAsJsonAsync("Orders", order)).IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Something went wrong with syncing Order {order.OrderId}");
                        // A rejected order keeps a null TransferTime and is tried again next run.
                        continue;
                    }

                    _logger.LogInformation($"Order with ID {order.OrderId} synced out");

                    // The tracked entity is found by OrderId so that the stamp lands on the row
                    // that was sent.
                    var entity = orders.Where(o => o.OrderId == order.OrderId).FirstOrDefault();

                    if (entity != null)
                    {
                        // This stamp uses UtcNow, and saving per order keeps it even if a later
                        // order throws.
                        entity.TransferTime = DateTime.UtcNow;
                        await _context.SaveChangesAsync();
                    }
                }
            }

            catch (Exception ex)
            {
                // Any exception ends the loop, and orders not yet reached stay pending for the
                // next run.
                _logger.LogError(ex, "Something went wrong when inserting WorkOrders into HQ DB");
            }
        }

        /// <summary>
        /// Pulls price lists in a fixed order: store price lists and their details, then B2B lists,
        /// then B2C lists, then B2B details.
        /// </summary>
        public async Task SyncPriceLists()
        {
            try
            {
                // SyncInPriceLists catches and logs its own errors, so a failure there does not
                // stop the B2B and B2C steps.
                await SyncInPriceLists();
                await SyncIn<B2bpriceListDto, B2bpriceList>(
                    tableName: "B2BPriceLists",
                    keySelector: dto => [dto.B2bpriceListId],
                    true);

                await SyncIn<B2cpriceListDto, B2cpriceList>(
                    tableName: "B2CPriceLists",
                    keySelector: dto => [dto.B2cpriceListId],
                    true);
                // B2B details come last because they are filtered against the B2B lists that the
                // step above has just stored.
                await SyncInB2BPriceListsDto();
                _logger.LogInformation("Finished executing procedure PosSyncInPriceLists");
                return;
            }
            catch (Exception ex)
            {

                // An exception in any later step skips the steps after it; earlier steps keep what
                // they saved.
                _logger.LogError($"Error with exception: {ex}");


            }
        }

        /// <summary>
        /// Downloads all B2B price list details and upserts only those whose price list already
        /// exists locally.
        /// </summary>
        private async Task SyncInB2BPriceListsDto()
        {
            var downloadedDtos = await client.GetFromJsonAsync<List<B2bpriceListDetailDto>>("B2BPriceListDetails");

            // This is an unexecuted query over the local B2B list IDs, used inside the filter
            // below.
            var currentB2bPriceListsIds = _context.B2bpriceLists.Select(x => x.B2bpriceListId);

            // For example, a detail for list 5 is dropped when no local B2B list 5 exists.
            var dtos = downloadedDtos.Where(x => currentB2bPriceListsIds.Contains(x.B2bpriceListId)).ToList();

            await UpsertDtos<B2bpriceListDetailDto, B2bpriceListDetail>(
                tableName: "B2BPriceListDetails",
                keySelector: dto => [dto.B2bpriceListDetailId],
                useIdentityInsert: false,
                dtos);
        }

        /// <summary>
        /// Upserts each of this store's price lists and its changed details, and stops at the first
        /// list whose details name a product this store does not carry.
        /// </summary>
        private async Task SyncInPriceLists()
        {
            try
            {
                var (distributionStoreClusterId, companyId, priceLists) = await GetPriceListsDtos();

                // The products this store may price are those in its distribution cluster or in
                // none, and made by its company or by none.
                var productIds = _context.Products
                    .Where(p => (p.DistributionStoreClusterId == distributionStoreClusterId || p.DistributionStoreClusterId == null)
                                && (p.CreateCompanyId == null || p.CreateCompanyId == companyId))
                    .Select(x => x.ProductId);

                // Fetch only new or updated PriceListDetails
                var lastUpdateTime = _context.Products.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);

                // The cutoff comes from the newest local product ModifyTime. When no product has
                // one, it falls back to 1900-01-01, which asks for every detail.
                foreach (var priceList in priceLists)
                {
                    // The cutoff goes in round-trip "o" format and is escaped, so 1900-01-01
                    // becomes 1900-01-01T00%3A00%3A00.0000000.
                    var url = $"PriceListDetails/{priceList.PriceListId}?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";

                    _logger.LogInformation("Getting PriceListDetails");
                    var dtoDetail = await GetBigDtos<PriceListsDetailDto, PriceListsDetail>(url, false);

                    // An empty detail list skips the check, and the header is still upserted.
                    if (dtoDetail.Count() > 0)
                    {
                        // Any detail with a product not known here stops the sync before anything
                        // of this price list is upserted.
                        if (dtoDetail.Any(x => !productIds.Contains(x.ProductId)))
                        {
                            // The catch below ends the loop here, so lists handled before this one
                            // stay saved and later lists are not synced.
                            throw new Exception("Unknown product found, exiting");
                        }
                    }

                    // The header is upserted before its details, one list at a time.
                    await UpsertDtos<PriceListDto, PriceList>(
                        tableName: "PriceLists",
                        keySelector: dto => [dto.PriceListId],
                        useIdentityInsert: false,
                        [priceList]);

                    await UpsertDtos<PriceListsDetailDto, PriceListsDetail>(
                        tableName: "PriceListsDetails",
                        keySelector: dto => [dto.PriceListDetailId],
                        useIdentityInsert: false,
                        dtoDetail);
                }

                return;

            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Gathers what the price list pulls need: this store's distribution cluster, its company
        /// and the price lists the server returns for it.
        /// </summary>
        private async Task<(int? distributionStoreClusterId, int companyId, List<PriceListDto> priceLists)> GetPriceListsDtos()
        {
            int? distributionStoreClusterId = GetDistributionStoreClusterId(storeId);

            // First throws if storeId has no Store row, and that exception reaches the caller's
            // catch.
            var companyId = _context.Set<Store>()
                    .Where(s => s.StoreId == storeId)
                    .Select(s => s.CompanyId)
                    .First();

            _logger.LogInformation("Getting PriceLists");

            // The result can be null if the server returns a JSON null body; the multimarca path
            // guards against that and the other path does not.
            var priceLists = await client.GetFromJsonAsync<List<PriceListDto>>($"PriceLists?storeId={storeId}");

            return (distributionStoreClusterId, companyId, priceLists);
        }

        /// <summary>
        /// Same order of steps as SyncPriceLists, but store price lists are pulled with remote
        /// product IDs mapped to local products.
        /// </summary>
        public async Task SyncPriceListsMultimarca()
        {
            try
            {
                // SyncInPriceListsMultimarca catches its own errors, so the B2B and B2C steps
                // still run after it fails.
                await SyncInPriceListsMultimarca();
                await SyncIn<B2bpriceListDto, B2bpriceList>(
                    tableName: "B2BPriceLists",
                    keySelector: dto => [dto.B2bpriceListId],
                    true);

                await SyncIn<B2cpriceListDto, B2cpriceList>(
                    tableName: "B2CPriceLists",
                    keySelector: dto => [dto.B2cpriceListId],
                    true);
                await SyncInB2BPriceListsDto();
                _logger.LogInformation("Finished executing procedure PosSyncInPriceLists");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error syncing multimarca price lists.");
            }
        }

        /// <summary>
        /// Pulls details changed since the stored "PriceListDetails"/"IPOS" timestamp, maps their
        /// products to local IDs and saves them in batches. The timestamp advances only when every
        /// price list has finished.
        /// </summary>
        private async Task SyncInPriceListsMultimarca()
        {
            try
            {
                var (distributionStoreClusterId, _, priceLists) = await GetPriceListsDtos();
                // A null response is treated as an empty list.
                priceLists ??= [];

                // With no price lists, the run still goes on and moves the timestamp forward.
                if (priceLists.Count == 0)
                {
                    _logger.LogInformation("No PriceLists to sync for the multimarca store.");
                }

                var timestampEntity = await GetOrCreateIntegrationTimestamp("PriceListDetails", "IPOS");
                // Taken before the first fetch, so details changed while this run fetches and
                // saves are asked for again next time.
                var syncStartTime = DateTime.Now;
                var lastUpdateTimeUri = Uri.EscapeDataString(timestampEntity.Timestamp.ToString("o"));
                // This cache lives for the whole run, so a product resolved for one price list is
                // not looked up again for the next. Its keys ignore case.
                var localProductIdByRemoteId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var priceList in priceLists)
                {
                    var processingTimer = System.Diagnostics.Stopwatch.StartNew();
                    var url = $"PriceListDetails/{priceList.PriceListId}?lastUpdateTime={lastUpdateTimeUri}";

                    _logger.LogInformation("Getting PriceListDetails for price list code {PriceListCode}", priceList.Code);
                    var dtoDetails = await GetBigDtos<PriceListsDetailDto, PriceListsDetail>(url, false);
                    // This throws if any product cannot be resolved; the catch then skips the
                    // timestamp update, so the same window is fetched again next run.
                    dtoDetails = await PreparePriceListDetailsAsync(dtoDetails, localProductIdByRemoteId);

                    // The header is saved before its detail batches so the details have a list to
                    // belong to.
                    await UpsertDtos<PriceListDto, PriceList>(
                        tableName: "PriceLists",
                        keySelector: dto => [dto.PriceListId],
                        useIdentityInsert: false,
                        [priceList]);

                    processingTimer.Stop();
                    _logger.LogInformation(
                        "Prepared {DetailCount} PriceListDetails for price list {PriceListCode} in {ElapsedMilliseconds} ms.",
                        dtoDetails.Count,
                        priceList.Code,
                        processingTimer.ElapsedMilliseconds);

                    var batchNumber = 0;
                    // Batches are numbered from 1. For example, 2,500 details with a batch size of
                    // 1,000 are saved as 1,000, 1,000 and 500.
                    foreach (var batchDetails in dtoDetails.Chunk(priceListDetailsBatchSize))
                    {
                        batchNumber++;
                        var preparedBatch = batchDetails.ToList();
                        if (preparedBatch.Count == 0)
                        {
                            _logger.LogInformation(
                                "No PriceListDetails to save for batch {BatchNumber} of price list {PriceListCode}.",
                                batchNumber,
                                priceList.Code);
                            continue;
                        }

                        _logger.LogInformation(
                            "Saving PriceListDetails batch {BatchNumber} for price list {PriceListCode}: {BatchCount} of {TotalCount}",
                            batchNumber,
                            priceList.Code,
                            preparedBatch.Count,
                            dtoDetails.Count);

                        var saveTimer = System.Diagnostics.Stopwatch.StartNew();
                        // Details are matched by PriceListDetailId through the external code
                        // upsert under the "PriceListsDetails" export type.
                        await UpsertDtosByExternalCode<PriceListsDetailDto, PriceListsDetail>(
                            exportType: "PriceListsDetails",
                            keySelector: dto => [dto.PriceListDetailId],
                            preparedBatch);
                        saveTimer.Stop();

                        _logger.LogInformation(
                            "Saved PriceListDetails batch {BatchNumber} for price list {PriceListCode} in {ElapsedMilliseconds} ms.",
                            batchNumber,
                            priceList.Code,
                            saveTimer.ElapsedMilliseconds);

                        // Clearing after each batch keeps the tracked entities from growing with
                        // every batch of a large list.
                        _context.ChangeTracker.Clear();
                    }
                }

                // Loaded again because clearing the tracker after each batch may have detached the
                // instance read before the loop, and a detached entity's change would not be
                // saved.
                timestampEntity = await GetOrCreateIntegrationTimestamp("PriceListDetails", "IPOS");
                // The new timestamp is set only after every price list has finished, to the run's
                // start. It uses local time, while work orders stamp UtcNow.
                timestampEntity.Timestamp = syncStartTime;
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error syncing multimarca price-list details.");
                try
                {
                    // Writing the application log has its own try, so a failure there is only
                    // logged and does not hide the original error.
                    await WriteApplicationLogAsync("SyncInByExternalId", "PriceList", "Error during SyncIn for PriceList: " + GetExceptionMessage(ex), false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for PriceList");
                }
            }
        }

        /// <summary>
        /// Maps each detail's remote ProductId to a local ProductId, adding new matches to the
        /// shared cache. Stages run in order: match to Products.ExternalCode, match to
        /// Products.ProductId, then a full catalog scan on trimmed values. It throws if any ID is
        /// still unmatched.
        /// </summary>
        private async Task<List<PriceListsDetailDto>> PreparePriceListDetailsAsync(
            List<PriceListsDetailDto> details,
            Dictionary<string, string> localProductIdByRemoteId)
        {
            if (details.Count == 0)
            {
                // An empty list comes back as is, without touching the database.
                return details;
            }

            // Remote IDs are trimmed, and blank ones are left out. For example, " P001 " and
            // "P001" count as one ID.
            var remoteProductIds = details
                .Select(x => NormalizeMatchValue(x.ProductId))
                .Where(x => x != null)
                .Select(x => x!)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // Only IDs not already cached earlier in the run go on to the database stages.
            var unknownRemoteProductIds = remoteProductIds
                .Where(id => !localProductIdByRemoteId.ContainsKey(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var unknownRemoteProductIdSet = unknownRemoteProductIds.ToHashSet(StringComparer.Ordinal);

            if (unknownRemoteProductIds.Count > 0)
            {
                _logger.LogInformation(
                    "Resolving {UnknownProductCount} unknown remote PriceListDetail product IDs through external products first, then fallback to ProductId or catalog.",
                    unknownRemoteProductIds.Count);

                // In this database query ExternalCode is compared untrimmed; when several products
                // share a code, the first one of the group wins.
                var productsByExternalId = await _context.Products
                    .Where(p => p.ExternalCode != null && unknownRemoteProductIdSet.Contains(p.ExternalCode))
                    .GroupBy(p => p.ExternalCode)
                    .ToDictionaryAsync(g => g.Key, g => g.First());

                foreach (var remoteProductId in unknownRemoteProductIds)
                {
                    // An ID with no product under that external code stays unknown for the next
                    // stage.
                    if (localProductIdByRemoteId.ContainsKey(remoteProductId) || !productsByExternalId.TryGetValue(remoteProductId, out var linkedProduct))
                    {
                        continue;
                    }

                    localProductIdByRemoteId[remoteProductId] = linkedProduct.ProductId;
                }

                unknownRemoteProductIds = unknownRemoteProductIds
                    .Where(id => !localProductIdByRemoteId.ContainsKey(id))
                    .ToList();
                unknownRemoteProductIdSet = unknownRemoteProductIds.ToHashSet(StringComparer.Ordinal);
            }

            if (unknownRemoteProductIds.Count > 0)
            {
                _logger.LogInformation(
                    "Resolving {UnknownProductCount} unknown remote PriceListDetail product IDs through ProductId fallback.",
                    unknownRemoteProductIds.Count);

                // A remote ID that equals a local ProductId is looked up here.
                var authoritativeProducts = await _context.Products
                    .Where(p => unknownRemoteProductIdSet.Contains(p.ProductId))
                    .Select(p => new { p.ProductId, p.ExternalCode })
                    .ToDictionaryAsync(
                        p => p.ProductId,
                        p => p.ExternalCode,
                        StringComparer.Ordinal);

                foreach (var remoteProductId in unknownRemoteProductIds)
                {
                    if (!authoritativeProducts.TryGetValue(remoteProductId, out var externalCode))
                    {
                        continue;
                    }

                    localProductIdByRemoteId[remoteProductId] =
                        NormalizeMatchValue(externalCode) == null ? remoteProductId : remoteProductId;
                }

                unknownRemoteProductIds = unknownRemoteProductIds
                    .Where(id => !localProductIdByRemoteId.ContainsKey(id))
                    .ToList();
                unknownRemoteProductIdSet = unknownRemoteProductIds.ToHashSet(StringComparer.Ordinal);
            }

            if (unknownRemoteProductIds.Count > 0)
            {
                _logger.LogInformation(
                    "Resolving {UnknownProductCount} remaining unknown remote PriceListDetail product IDs through catalog product IDs.",
                    unknownRemoteProductIds.Count);

                // Loads the whole catalog, then clears the tracker so those products, and anything
                // else tracked, are no longer tracked.
                var allProducts = await _context.Products.ToListAsync();
                _context.ChangeTracker.Clear();

                var catalogProductsByProductId = allProducts
                    .GroupBy(p => p.ProductId, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                // Keyed by the trimmed ExternalCode, so a stored code with surrounding spaces
                // matches the trimmed remote ID.
                var catalogProductsByExternalCode = allProducts
                    .Where(p => NormalizeMatchValue(p.ExternalCode) != null)
                    .GroupBy(p => NormalizeMatchValue(p.ExternalCode)!, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

                // A ProductId match is tried before a trimmed ExternalCode match. For example,
                // remote "P001" with no product ID "P001" but a product coded " P001" with ID
                // "0042" maps to "0042".
                foreach (var remoteProductId in unknownRemoteProductIds)
                {
                    if (catalogProductsByProductId.TryGetValue(remoteProductId, out var productByProductId))
                    {
                        localProductIdByRemoteId[remoteProductId] = productByProductId.ProductId;
                        continue;
                    }

                    if (!catalogProductsByExternalCode.TryGetValue(remoteProductId, out var productByExternalCode))
                    {
                        continue;
                    }

                    localProductIdByRemoteId[remoteProductId] = productByExternalCode.ProductId;
                }
            }

            // Every trimmed remote ID must now be in the cache, whichever stage or earlier price
            // list found it.
            var missingRemoteProductIds = remoteProductIds
                .Where(id => !localProductIdByRemoteId.ContainsKey(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (missingRemoteProductIds.Count > 0)
            {
                // The message lists each missing ID once, so the products to add can be read
                // straight from the log.
                throw new InvalidOperationException(
                    "Unknown remote product IDs found while syncing PriceListDetails. " +
                    "These products are missing from both Products.ProductId and Products.ExternalCode: " +
                    string.Join(", ", missingRemoteProductIds));
            }

            // Rewrites each detail's ProductId in place to the local ID, so the caller's list now
            // holds local IDs. A detail whose ProductId is blank names no product and is dropped,
            // as its blank code was left out of the lookup above.
            details.RemoveAll(x => NormalizeMatchValue(x.ProductId) == null);
            foreach (var detail in details)
            {
                var remoteProductId = NormalizeMatchValue(detail.ProductId);
                // Because of the earlier checks, this only throws if the cache lost an entry it
                // was just shown to hold.
                if (!localProductIdByRemoteId.TryGetValue(remoteProductId!, out var localProductId))
                {
                    throw new InvalidOperationException(
                        $"Resolved remote product ID '{detail.ProductId}' but no local product ID mapping was cached.");
                }

                detail.ProductId = localProductId;
            }

            return details;
        }

        /// <summary>
        /// Blank, whitespace-only or null values become null, and anything else is trimmed, so
        /// every match in this class compares trimmed text.
        /// </summary>
        private static string? NormalizeMatchValue(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Upserts remote products by treating each remote ProductId as a local ExternalCode.
        /// Matched products are updated in place; new ones get a ProductId from the database and
        /// are saved in one SaveChanges.
        /// </summary>
        private async Task UpsertMultimarcaProducts(List<ProductDto> dtos)
        {
            if (dtos == null || dtos.Count == 0)
            {
                _logger.LogInformation("No DTOs received for {TableName}", "Products");
                return;
            }

            const string tableName = "Products";
            _logger.LogInformation("Start inserting products");

            // The trimmed, distinct remote IDs are the codes looked for in Products.ExternalCode.
            var remoteProductIds = dtos
                .Select(x => NormalizeMatchValue(x.ProductId))
                .Where(x => x != null)
                .Select(x => x!)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // The database match compares ExternalCode untrimmed, while the dictionary below keys
            // it trimmed.
            var existingProducts = await _context.Products
                .Where(x => x.ExternalCode != null && remoteProductIds.Contains(x.ExternalCode))
                .ToListAsync();

            var linkedProductsByExternalCode = existingProducts
                .GroupBy(x => x.ExternalCode!.Trim(), StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);

            int addedCount = 0, updatedCount = 0, skippedCount = 0;

            foreach (var dto in dtos)
            {
                var externalCode = NormalizeMatchValue(dto.ProductId);
                if (externalCode == null)
                {
                    skippedCount++;
                    _logger.LogWarning("Skipping remote product with empty ProductId during multimarca sync.");
                    continue;
                }

                // The mapper copies the remote ProductId onto the entity, so the local ProductId
                // is saved first and put back afterwards, and the trimmed code is stored as
                // ExternalCode.
                if (linkedProductsByExternalCode.TryGetValue(externalCode, out var entity))
                {
                    var productId = entity.ProductId;
                    _mapper.Map(dto, entity);
                    entity.ProductId = productId;
                    entity.ExternalCode = externalCode;
                    updatedCount++;
                    continue;
                }

                // A new product takes its fields from the DTO and then gets its ProductId from the
                // database.
                entity = new Product();
                _mapper.Map(dto, entity);
                // Each new product costs one stored procedure call, made before the batch is
                // saved.
                entity.ProductId = await GetNextProductIdFromDb();
                entity.ExternalCode = externalCode;
                _context.Products.Add(entity);
                // Recording the new entity means a repeated remote ID later in the same list
                // updates it instead of adding a second product.
                linkedProductsByExternalCode[externalCode] = entity;
                addedCount++;
            }

            // Nothing is written until here, so an exception in the loop leaves no products saved
            // and no application log written.
            await _context.SaveChangesAsync();
            _logger.LogInformation(
                "Saved changes for {TableName}: {AddedCount} added, {UpdatedCount} updated, {SkippedCount} skipped",
                tableName,
                addedCount,
                updatedCount,
                skippedCount);

            await WriteApplicationLogAsync(
                "SyncIn",
                tableName,
                $"SyncIn for {tableName} completed successfully. " +
                $"Received DTOs: {dtos.Count}.",
                true);
        }

        private async Task<string> GetNextProductIdFromDb()
        {
            using var command = _context.Database.GetDbConnection().CreateCommand();
            // The command shares EF's connection, so it runs on the same database the context
            // uses.
            var connection = command.Connection ?? throw new InvalidOperationException("The product ID command has no database connection.");
            command.CommandText = "dbo.HQRProductsGetNextProductId";
            command.CommandType = CommandType.StoredProcedure;

            var outputParam = command.CreateParameter();
            outputParam.ParameterName = "@ProductId";
            outputParam.DbType = DbType.String;
            // The output is a string of at most 4 characters, which bounds the product IDs this
            // method can return.
            outputParam.Size = 4;
            outputParam.Direction = ParameterDirection.Output;
            command.Parameters.Add(outputParam);

            // The connection is opened only when it is not already open.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            await command.ExecuteNonQueryAsync();

            // A null output value throws here instead of giving a product a null ID.
            var productId = outputParam.Value?.ToString();
            if (productId == null)
            {
                throw new Exception("Failed to generate ProductId");
            }

            return productId;
        }

        /// <summary>
        /// Maps each requested product ID to a local ProductId by trimmed ProductId or by trimmed
        /// ExternalCode, and logs which IDs matched which way. IDs that match nothing are left out
        /// of the result.
        /// </summary>
        private async Task<Dictionary<string, string>> GetProductIdMapAsync(IEnumerable<string> productIds)
        {
            // Loads every product and then clears the tracker, so the lookups work on detached
            // copies.
            var allProducts = await _context.Products.ToListAsync();
            _context.ChangeTracker.Clear();

            // Null and blank requested IDs are dropped, and the rest are trimmed and
            // de-duplicated.
            var requestedIdSet = productIds
                .Where(id => id != null)
                .Select(id => id.Trim())
                .Where(id => id.Length > 0)
                .ToHashSet(StringComparer.Ordinal);

            var productIdCsv = string.Join(",", requestedIdSet);

            _logger.LogInformation(
                "SyncOutPriceLists export diagnostics: localProductsCount={ProductsCount}, requestedProductIdCount={RequestedCount}, requestedProductIds=[{RequestedProductIds}]",
                allProducts.Count,
                requestedIdSet.Count,
                productIdCsv);

            // Keys are trimmed ProductIds and values are the stored ProductIds, so a requested
            // "0042" resolves to a stored "0042 " exactly as it is saved.
            var productLookup = allProducts
                .Where(p => p.ProductId != null)
                .ToDictionary(p => p.ProductId.Trim(), p => p.ProductId, StringComparer.Ordinal);

            var productsByProductId = allProducts
                .Where(p => NormalizeMatchValue(p.ProductId) != null)
                .GroupBy(p => NormalizeMatchValue(p.ProductId)!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            var productsByExternalCode = allProducts
                .Where(p => NormalizeMatchValue(p.ExternalCode) != null)
                .GroupBy(p => NormalizeMatchValue(p.ExternalCode)!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // These lists only feed the diagnostics log below; an ID can appear in more than one
            // of them.
            var matchedByInternal = requestedIdSet.Where(id => productLookup.ContainsKey(id)).ToList();
            var matchedByProductId = requestedIdSet.Where(id => productsByProductId.ContainsKey(id)).ToList();
            var matchedByExternal = requestedIdSet.Where(id => productsByExternalCode.ContainsKey(id)).ToList();
            var unmatchedIds = requestedIdSet
                .Where(id => !productLookup.ContainsKey(id) && !productsByProductId.ContainsKey(id) && !productsByExternalCode.ContainsKey(id))
                .ToList();

            _logger.LogInformation(
                "SyncOutPriceLists export diagnostics: matchedByInternalProductId={MatchedInternal}; matchedByProductId={MatchedProductId}; matchedByExternalCode={MatchedExternal}; unmatchedIds=[{Unmatched}]",
                string.Join(",", matchedByInternal),
                string.Join(",", matchedByProductId),
                string.Join(",", matchedByExternal),
                string.Join(",", unmatchedIds));

            var resolved = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var id in requestedIdSet)
            {
                // The resolve order is trimmed ProductId key, then normalized ProductId, then
                // normalized ExternalCode, and the first hit wins.
                if (productLookup.TryGetValue(id, out var mappedByInternalId))
                {
                    resolved[id] = mappedByInternalId;
                    continue;
                }

                if (productsByProductId.TryGetValue(id, out var mappedByProductProductId))
                {
                    resolved[id] = mappedByProductProductId.ProductId;
                    continue;
                }

                if (productsByExternalCode.TryGetValue(id, out var mappedByExternalCode))
                {
                    resolved[id] = mappedByExternalCode.ProductId;
                }
            }

            return resolved;
        }

        /// <summary>
        /// Maps a style's ExternalCode text to its StyleId text for styles whose code parses as an
        /// integer found in styles.
        /// </summary>
        private async Task<Dictionary<string, string>> GetStyleIDMapAsync(List<int> styles)
        {
            // Styles are filtered in memory after loading. The key keeps the code text as stored,
            // so "0012" matches 12 in the list and stays keyed "0012".
            return (await _context.Styles.Where(p => !string.IsNullOrEmpty(p.ExternalCode)).ToListAsync())
                .Where(p => int.TryParse(p.ExternalCode, out _) && styles.Contains(int.Parse(p.ExternalCode!)))
                .ToDictionary(p => p.ExternalCode, p => p.StyleId.ToString())!;
        }
    }
}
