/*
 * Pulls contacts and fidelity cards from the remote API in keyset pages and bulk-upserts each
 * page; it also pulls delivery documents in top/skip pages and applies them to the local context,
 * voiding the deleted ones through a stored procedure. Both sync methods read the class fields
 * storeId, cashRegister, client, _context and _logger, and catch their own exceptions instead of
 * passing them to the caller. Two helpers serve an entrance-goods aggregate: one checks its
 * headers, collections, identifier uniqueness and internal cross-references, and the other
 * rewrites each part's external keys to internal ones.
 */
using Entities;
using Entities.Entities;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using Dtos;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Wraps the identifier in square brackets and doubles every closing bracket inside it, so
        /// "a]b" becomes "[a]]b]" and the embedded bracket cannot end the delimited name early.
        /// </summary>
        private static string DelimitSyncIdentifier(string identifier)
        {
            return "[" + identifier.Replace("]", "]]", StringComparison.Ordinal) + "]";
        }

        /// <summary>
        /// Pages are read with a keyset cursor of last update time plus last contact id, so rows
        /// that share one timestamp are not skipped across page boundaries. Failures are logged and
        /// written to the application log, but never rethrown, so callers see a normal completion
        /// either way.
        /// </summary>
        public async Task SyncContactsAndFidelityCards(bool fullUpdate = false, DateTime? fromDate = null, int? companyId = null, int pageSize = 10000)
        {
            try
            {
                // The store id is required in every request URL, so the method stops before any
                // download; the throw lands in the method's own catch block.
                if (!storeId.HasValue)
                {
                    throw new InvalidOperationException("StoreId is not configured in database extended properties.");
                }

                // Non-positive sizes fall back to priceListDetailsBatchSize, and larger sizes are
                // capped by it; for example, with a batch size of 5000, a request for 10000 uses
                // 5000 and a request for 0 uses 5000.
                int effectivePageSize = pageSize <= 0 ? priceListDetailsBatchSize : Math.Min(pageSize, priceListDetailsBatchSize);
                int syncCashRegister = cashRegister ?? 0;
                // Gives the starting cursor time; the contact id starts at Guid.Empty, so the
                // first page begins at that time with no id tie-break yet.
                DateTime lastSyncTime = await GetContactsLastSyncTime(fullUpdate, fromDate);
                Guid lastContactId = Guid.Empty;
                int totalContactsAdded = 0;
                int totalContactsUpdated = 0;
                int totalFidelityCardsAdded = 0;
                int totalFidelityCardsUpdated = 0;

                _logger.LogInformation("Starting SyncContactsAndFidelityCards from {LastSyncTime}, fullUpdate={FullUpdate}, companyId={CompanyId}, pageSize={PageSize}",
                    lastSyncTime, fullUpdate, companyId, effectivePageSize);

                while (true)
                {
                    string requestUrl = BuildSyncInContactsUrl(
                        storeId.Value,
                        syncCashRegister,
                        lastSyncTime,
                        lastContactId,
                        companyId,
                        effectivePageSize);

                    Stopwatch downloadTimer = Stopwatch.StartNew();
                    // A null response body is treated as an empty page, which ends the loop below.
                    List<ContactDto> contactDtos = await client.GetFromJsonAsync<List<ContactDto>>(requestUrl) ?? new List<ContactDto>();
                    downloadTimer.Stop();

                    if (contactDtos.Count == 0)
                    {
                        break;
                    }

                    int downloadedCount = contactDtos.Count;
                    // The cursor advances to the last item of the page, so the server is assumed
                    // to return contacts ordered by update time and then id; a null update time
                    // keeps the previous time and moves only the id.
                    DateTime nextLastSyncTime = contactDtos[^1].LastUpdateTime ?? lastSyncTime;
                    Guid nextLastContactId = contactDtos[^1].ContactId;

                    Stopwatch saveTimer = Stopwatch.StartNew();
                    // Each page is saved before the next request, so an error midway leaves the
                    // earlier pages already stored.
                    ContactSyncPageResult pageResult = await BulkUpsertContactsAndFidelityCards(contactDtos);
                    saveTimer.Stop();

                    totalContactsAdded += pageResult.ContactsAdded;
                    totalContactsUpdated += pageResult.ContactsUpdated;
                    totalFidelityCardsAdded += pageResult.FidelityCardsAdded;
                    totalFidelityCardsUpdated += pageResult.FidelityCardsUpdated;

                    _logger.LogInformation(
                        "Saved contact sync page: {DownloadedCount} downloaded in {DownloadMilliseconds} ms, saved in {SaveMilliseconds} ms; {ContactsAdded} contacts added, {ContactsUpdated} contacts updated, {FidelityCardsAdded} fidelity cards added, {FidelityCardsUpdated} fidelity cards updated",
                        downloadedCount,
                        downloadTimer.ElapsedMilliseconds,
                        saveTimer.ElapsedMilliseconds,
                        pageResult.ContactsAdded,
                        pageResult.ContactsUpdated,
                        pageResult.FidelityCardsAdded,
                        pageResult.FidelityCardsUpdated);

                    lastSyncTime = nextLastSyncTime;
                    lastContactId = nextLastContactId;

                    // A short page means the server has nothing more. A full page always triggers
                    // one more request, which may come back empty and end the loop at the earlier
                    // check.
                    if (downloadedCount < effectivePageSize)
                    {
                        break;
                    }
                }

                _logger.LogInformation("Ended SyncContactsAndFidelityCards: {ContactsAdded} contacts added, {ContactsUpdated} contacts updated, {FidelityCardsAdded} fidelity cards added, {FidelityCardsUpdated} fidelity cards updated",
                    totalContactsAdded, totalContactsUpdated, totalFidelityCardsAdded, totalFidelityCardsUpdated);

                // The success message reports only the number of contacts added; the other totals
                // appear only in the log line above.
                await WriteApplicationLogAsync(
                    "SyncIn",
                    "ContactsAndFidelityCards",
                    $"SyncIn for ContactsAndFidelityCards completed successfully. Contacts added: {totalContactsAdded}.",
                    true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to sync contacts and fidelity cards");

                // Writing the failure record can itself throw, so it is guarded separately to keep
                // the original error handling from being replaced by a second exception.
                try
                {
                    await WriteApplicationLogAsync(
                        "SyncIn",
                        "ContactsAndFidelityCards",
                        "Error during SyncIn for ContactsAndFidelityCards: " + GetExceptionMessage(ex),
                        false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for ContactsAndFidelityCards");
                }
            }
        }

        /// <summary>
        /// An explicit fromDate always wins. Otherwise, a full update starts from 1900-01-01, and
        /// an incremental run starts from the newest local contact LastUpdateTime, or from
        /// 2000-01-01 when there are no contacts or every value is null, because MaxAsync over a
        /// nullable column returns null.
        /// </summary>
        private async Task<DateTime> GetContactsLastSyncTime(bool fullUpdate, DateTime? fromDate)
        {
            DateTime persistedContactSyncTime = fullUpdate
                ? new DateTime(1900, 1, 1)
                : await _context.Contacts.MaxAsync(x => x.LastUpdateTime) ?? new DateTime(2000, 1, 1);

            return fromDate ?? persistedContactSyncTime;
        }

        /// <summary>
        /// Builds the relative query string used by the contacts request, for example
        /// Contacts/SyncIn?storeId=3&amp;cashRegister=0&amp;lastSyncTime=...&amp;lastContactId=...&amp;pageSize=5000.
        /// </summary>
        private string BuildSyncInContactsUrl(int syncStoreId, int syncCashRegister, DateTime lastSyncTime, Guid lastContactId, int? companyId, int pageSize)
        {
            var urlBuilder = new StringBuilder("Contacts/SyncIn?");
            urlBuilder.Append($"storeId={syncStoreId}");
            urlBuilder.Append($"&cashRegister={syncCashRegister}");
            // The round-trip "O" format keeps fractional seconds and the offset or kind marker, so
            // the server can compare the cursor exactly; escaping encodes the colons and any plus
            // sign.
            urlBuilder.Append($"&lastSyncTime={Uri.EscapeDataString(lastSyncTime.ToString("O"))}");
            urlBuilder.Append($"&lastContactId={lastContactId}");
            urlBuilder.Append($"&pageSize={pageSize}");

            // companyId is sent only when given, so omitting it leaves the server-side filter
            // unset.
            if (companyId.HasValue)
            {
                urlBuilder.Append($"&companyId={companyId.Value}");
            }

            return urlBuilder.ToString();
        }

        /// <summary>
        /// Downloads every delivery-document page into memory first, then applies all of them and
        /// saves once, so nothing is written until every page has arrived.
        /// </summary>
        private async Task SyncInEntranceGoods()
        {
            try
            {
                var timestamp = await _context.IntegrationTimestamps.FirstOrDefaultAsync(x => x.Partner == "IPOS" && x.EntityName == "EntranceGoods");
                // Without a stored IPOS EntranceGoods timestamp, the window starts 300 days before
                // the current UTC time.
                var lastUpdateTime = timestamp == null ? DateTime.UtcNow.AddDays(-300) : timestamp.Timestamp;
                var url = $"DeliveryDocuments?lastUpdateTime=" + Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                var deliveryDocumentDtos = new List<DeliveryDocumentDto>();
                var skipCount = 0;

                // The skip parameter starts at 0 and is later rewritten in place in this URL text,
                // which the paging comment below depends on.
                url += $"&top={top}&skip={skipCount}&storeId={storeId}";

                if (cashRegister != null)
                {
                    url += $"&cashRegister={cashRegister}";
                }

                while (true)
                {
                    try
                    {
                        List<DeliveryDocumentDto> items = await client.GetFromJsonAsync<List<DeliveryDocumentDto>>(url);
                        deliveryDocumentDtos.AddRange(items);

                        // A page shorter than top is the last one. A missing (404) page also ends
                        // paging without error, while any other failure is logged and rethrown to
                        // the outer catch.
                        if (items.Count < top) break;
                    }
                    catch (Exception ex) when (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to get DTOs for object {typeof(DeliveryDocument)}", ex);
                        throw;
                    }

                    // The skip value is rewritten inside the URL text, so the old value must still
                    // be in skipCount when Replace runs. That is why skipCount is incremented only
                    // afterwards. With top = 1000, the URL goes from skip=0 to skip=1000, then to
                    // skip=2000.
                    url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                    skipCount = skipCount + top;
                }

                foreach (var deliveryDocumentDto in deliveryDocumentDtos)
                {
                    // A deleted document is voided immediately through the stored procedure,
                    // outside SaveChangesAsync. EF Core sends the interpolated id as a SQL
                    // parameter.
                    if (deliveryDocumentDto.DeleteTime != null)
                    {
                        _context.Database.ExecuteSql($"exec DeliveryDocumentsVoidDocument @DeliveryDocumentId = {deliveryDocumentDto.DeliveryDocumentId}");
                    }
                    else
                    {
                        // A local document with the same id whose LastUpdateTime equals the window
                        // start is left untouched; every other document is mapped below.
                        DeliveryDocument deliveryDocument = _context.DeliveryDocuments.FirstOrDefault(x => x.DeliveryDocumentId == deliveryDocumentDto.DeliveryDocumentId && x.LastUpdateTime == lastUpdateTime);

                        if (deliveryDocument == null)
                        {
                            // FindAsync returns an already tracked entity before querying the
                            // database. When nothing is found, a new entity is created and added
                            // only after mapping.
                            deliveryDocument = await _context.DeliveryDocuments.FindAsync(deliveryDocumentDto.DeliveryDocumentId);
                            var insert = false;

                            if (deliveryDocument == null)
                            {
                                deliveryDocument = new DeliveryDocument();
                                insert = true;
                            }

                            _mapper.Map(deliveryDocumentDto, deliveryDocument);

                            if (insert)
                            {
                                _context.DeliveryDocuments.Add(deliveryDocument);
                            }
                        }
                    }
                }

                // The counts are taken before saving because SaveChangesAsync resets tracked
                // entries to Unchanged. They include every tracked DeliveryDocument, whether it
                // was added here or earlier on the same context.
                var addedCount = _context.ChangeTracker.Entries<DeliveryDocument>().Count(e => e.State == EntityState.Added);
                var updatedCount = _context.ChangeTracker.Entries<DeliveryDocument>().Count(e => e.State == EntityState.Modified);
                await _context.SaveChangesAsync();
                _logger.LogInformation("Saved changes for DeliveryDocuments: {AddedCount} added, {UpdatedCount} updated",
                    addedCount, updatedCount);

            }
            catch (Exception ex)
            {
                // Errors from download, mapping or saving all end here, so the method returns
                // normally even when nothing was saved.
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Runs the key replacement over all ten parts of the aggregate, one after another, each
        /// awaited before the next. The two single-object headers are wrapped in one-item lists so
        /// they can use the same generic collection routine.
        /// </summary>
        private async Task ReplaceEntranceGoodsAggregateExternalKeysAsync(EntranceGoodsAggregateDto aggregateDto)
        {
            await ReplaceDtoExternalKeysWithInternalKeys<DeliveryDocumentDto, DeliveryDocument>(new List<DeliveryDocumentDto> { aggregateDto.DeliveryDocument }, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<DeliveryDocumentDetailDto, DeliveryDocumentDetail>(aggregateDto.DeliveryDocumentDetails, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<DeliveryDocumentSnDto, DeliveryDocumentSn>(aggregateDto.DeliveryDocumentSns, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<EntranceGoodDto, EntranceGood>(new List<EntranceGoodDto> { aggregateDto.EntranceGood }, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<EntranceGoodsDistributionDto, EntranceGoodsDistribution>(aggregateDto.EntranceGoodsDistributions, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<EntranceGoodsOrderDetailDto, EntranceGoodsOrderDetail>(aggregateDto.EntranceGoodsOrderDetails, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<EntranceGoodsOrderSnDto, EntranceGoodsOrderSn>(aggregateDto.EntranceGoodsOrderSns, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<MovementDto, Movement>(aggregateDto.Movements, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<MovementSnDto, MovementSn>(aggregateDto.MovementSns, false, true);
            await ReplaceDtoExternalKeysWithInternalKeys<MovementDiscountDto, MovementDiscount>(aggregateDto.MovementDiscounts, false, true);
        }

        /// <summary>
        /// Returns false with the first failing rule's message. The checks run in order because
        /// later ones rely on earlier guarantees: the headers and collections are non-null before
        /// their members are read, and ids are unique before they are collected into sets.
        /// </summary>
        private bool TryValidateEntranceGoodsAggregateStructure(EntranceGoodsAggregateDto aggregateDto, out string validationMessage)
        {
            if (aggregateDto.EntranceGood == null || aggregateDto.DeliveryDocument == null)
            {
                validationMessage = "The EntranceGood or DeliveryDocument header is missing.";
                return false;
            }

            if (aggregateDto.DeliveryDocumentDetails == null
                || aggregateDto.DeliveryDocumentSns == null
                || aggregateDto.EntranceGoodsDistributions == null
                || aggregateDto.EntranceGoodsOrderDetails == null
                || aggregateDto.EntranceGoodsOrderSns == null
                || aggregateDto.Movements == null
                || aggregateDto.MovementSns == null
                || aggregateDto.MovementDiscounts == null)
            {
                validationMessage = "One or more aggregate collections are missing.";
                return false;
            }

            Guid entranceGoodsId = aggregateDto.EntranceGood.EntranceGoodsId;
            Guid deliveryDocumentId = aggregateDto.DeliveryDocument.DeliveryDocumentId;

            if (entranceGoodsId == Guid.Empty || deliveryDocumentId == Guid.Empty)
            {
                validationMessage = "The EntranceGood or DeliveryDocument identifier is empty.";
                return false;
            }

            if (aggregateDto.EntranceGood.DeliveryDocumentId != deliveryDocumentId)
            {
                validationMessage = "EntranceGood does not reference the aggregate DeliveryDocument.";
                return false;
            }

            // Only an active document must carry details; one with a DeleteTime may arrive with an
            // empty detail list.
            if (aggregateDto.DeliveryDocument.DeleteTime == null && aggregateDto.DeliveryDocumentDetails.Count == 0)
            {
                validationMessage = "An active DeliveryDocument has no details.";
                return false;
            }

            if (!HasUniqueKeys(aggregateDto.DeliveryDocumentDetails.Select(x => x.DeliveryDocumentDetailsId))
                || !HasUniqueKeys(aggregateDto.DeliveryDocumentSns.Select(x => x.DeliveryDocumentSnid))
                || !HasUniqueKeys(aggregateDto.EntranceGoodsDistributions.Select(x => x.EntranceGoodsDistributionId))
                || !HasUniqueKeys(aggregateDto.EntranceGoodsOrderDetails.Select(x => x.EntranceGoodsOrderDetailId))
                || !HasUniqueKeys(aggregateDto.EntranceGoodsOrderSns.Select(x => x.EntranceGoodsOrderSnid))
                || !HasUniqueKeys(aggregateDto.Movements.Select(x => x.MovementId))
                || !HasUniqueKeys(aggregateDto.MovementSns.Select(x => x.MovementSnid))
                || !HasUniqueKeys(aggregateDto.MovementDiscounts.Select(x => x.MovementDiscountId)))
            {
                validationMessage = "The aggregate contains duplicate entity identifiers.";
                return false;
            }

            var deliveryDocumentDetailIds = aggregateDto.DeliveryDocumentDetails.Select(x => x.DeliveryDocumentDetailsId).ToHashSet();
            if (aggregateDto.DeliveryDocumentDetails.Any(x => x.DeliveryDocumentId != deliveryDocumentId))
            {
                validationMessage = "A DeliveryDocumentDetail references another DeliveryDocument.";
                return false;
            }

            // Serial-number rows with a null detail id are rejected as well, not just those that
            // point to an unknown detail.
            if (aggregateDto.DeliveryDocumentSns.Any(x => x.DeliveryDocumentDetailsId == null
                || !deliveryDocumentDetailIds.Contains(x.DeliveryDocumentDetailsId.Value)))
            {
                validationMessage = "A DeliveryDocumentSN references a detail outside the aggregate.";
                return false;
            }

            var entranceGoodsOrderDetailIds = aggregateDto.EntranceGoodsOrderDetails.Select(x => x.EntranceGoodsOrderDetailId).ToHashSet();
            if (aggregateDto.EntranceGoodsOrderDetails.Any(x => x.EntranceGoodsId != entranceGoodsId))
            {
                validationMessage = "An EntranceGoodsOrderDetail references another EntranceGood.";
                return false;
            }

            if (aggregateDto.EntranceGoodsOrderSns.Any(x => x.EntranceGoodsOrderDetailId == null
                || !entranceGoodsOrderDetailIds.Contains(x.EntranceGoodsOrderDetailId.Value)))
            {
                validationMessage = "An EntranceGoodsOrderSN references a detail outside the aggregate.";
                return false;
            }

            // A distribution is rejected only when it matches neither header: a row with a foreign
            // EntranceGoodsId but this document's DeliveryDocumentId passes.
            if (aggregateDto.EntranceGoodsDistributions.Any(x => x.EntranceGoodsId != entranceGoodsId
                && x.DeliveryDocumentId != deliveryDocumentId))
            {
                validationMessage = "An EntranceGoodsDistribution references data outside the aggregate.";
                return false;
            }


            // Each movement must link to at least one detail in the aggregate.
            // EntranceGoodsDeliveryDetailId is checked against the delivery-document detail ids,
            // and EntranceGoodsOrderDetailId against the order-detail ids.
            if (aggregateDto.Movements.Any(x =>
                !((x.DeliveryDocumentDetailsId != null && deliveryDocumentDetailIds.Contains(x.DeliveryDocumentDetailsId.Value))
                    || (x.EntranceGoodsDeliveryDetailId != null && deliveryDocumentDetailIds.Contains(x.EntranceGoodsDeliveryDetailId.Value))
                    || (x.EntranceGoodsOrderDetailId != null && entranceGoodsOrderDetailIds.Contains(x.EntranceGoodsOrderDetailId.Value)))))
            {
                validationMessage = "A Movement is not linked to a detail in the aggregate.";
                return false;
            }

            var movementIds = aggregateDto.Movements.Select(x => x.MovementId).ToHashSet();
            // Serial numbers and discounts must both hang off a movement in this aggregate; empty
            // lists pass.
            if (aggregateDto.MovementSns.Any(x => !movementIds.Contains(x.MovementId))
                || aggregateDto.MovementDiscounts.Any(x => !movementIds.Contains(x.MovementId)))
            {
                validationMessage = "A Movement dependent references a Movement outside the aggregate.";
                return false;
            }

            validationMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// The keys are materialized once so they are enumerated only a single time. Duplicates
        /// shrink the distinct count, so [a, b, a] gives 3 against 2 and returns false; an empty
        /// sequence gives 0 against 0 and returns true.
        /// </summary>
        private static bool HasUniqueKeys<TKey>(IEnumerable<TKey> keys)
        {
            var keyList = keys.ToList();
            return keyList.Count == keyList.Distinct().Count();
        }
    }
}
