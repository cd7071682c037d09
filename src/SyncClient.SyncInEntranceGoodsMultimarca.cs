/*
 * Pulls EntranceGoods aggregates changed since the last stored sync point from a paged remote
 * endpoint and applies each one to the local database in its own transaction. The sync point is
 * read from the IntegrationTimestamps row for partner "IPOS". Aggregates that fail structural
 * validation are skipped. Those whose DeliveryDocument has a DeleteTime are voided through a
 * stored procedure, and the rest get their external keys replaced before being saved. The change
 * tracker is cleared around every aggregate so tracked entities cannot carry over between them.
 * The sync point advances to this run's start time only when every aggregate succeeded; otherwise
 * the next run re-downloads the same window.
 */
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace SyncClient;

public partial class SyncClient
{
    #region Aggregated SyncIn for EntranceGoods

    private async Task SyncInEntranceGoodsMultimarca()
    {
        // Captured before the download and later stored as the new sync point, so records changed
        // while this run is working fall after it and are fetched again next time.
        DateTime syncStartTimeUtc = DateTime.UtcNow;

        try
        {
            _logger.LogInformation(
                "Starting aggregated SyncInEntranceGoods at {SyncStartTimeUtc}",
                syncStartTimeUtc);

            // Read without tracking; the same row is queried again with tracking further down when
            // it has to be updated.
            DateTime? storedTimestampUtc = await _context.IntegrationTimestamps
                .AsNoTracking()
                .Where(x => x.Partner == "IPOS" && x.EntityName == "EntranceGoods")
                .Select(x => (DateTime?)x.Timestamp)
                .FirstOrDefaultAsync();

            // With no stored row, the first run looks back 300 days from now.
            DateTime lastUpdateTimeUtc = storedTimestampUtc ?? DateTime.UtcNow.AddDays(-300);

            // The "o" round-trip format keeps the UTC kind and fractional seconds, and escaping
            // encodes the colons so the value is safe in the query string.
            List<EntranceGoodsAggregateDto> aggregates = await GetPagedDtos<EntranceGoodsAggregateDto>(
                "EntranceGoods/Aggregates",
                "lastUpdateTime=" + Uri.EscapeDataString(lastUpdateTimeUtc.ToString("o")));

            _logger.LogInformation(
                "Downloaded {AggregateCount} EntranceGoods aggregates",
                aggregates.Count);

            // A single skipped or failed aggregate is enough to keep the sync point from
            // advancing.
            bool allAggregatesWereProcessed = true;

            foreach (EntranceGoodsAggregateDto aggregate in aggregates)
            {
                // These ids are only used in log messages; Guid.Empty stands in when a part is
                // absent, which lets logging run before validation.
                Guid entranceGoodsId = aggregate.EntranceGood?.EntranceGoodsId ?? Guid.Empty;
                Guid deliveryDocumentId = aggregate.DeliveryDocument?.DeliveryDocumentId ?? Guid.Empty;

                _logger.LogInformation(
                    "Starting EntranceGoods aggregate {EntranceGoodsId} for DeliveryDocument {DeliveryDocumentId}",
                    entranceGoodsId,
                    deliveryDocumentId);

                // Everything after this check dereferences DeliveryDocument and EntranceGood
                // without null checks, so it relies on validation rejecting aggregates that lack
                // them.
                if (!TryValidateEntranceGoodsAggregateStructure(aggregate, out string? aggregateValidationMessage))
                {
                    allAggregatesWereProcessed = false;

                    _logger.LogWarning(
                        "Skipping EntranceGoods aggregate {EntranceGoodsId} because it is incomplete: {ValidationMessage}",
                        entranceGoodsId,
                        aggregateValidationMessage);

                    continue;
                }

                // Starts each aggregate from an empty tracker, so nothing left from an earlier
                // aggregate is saved along with this one.
                _context.ChangeTracker.Clear();

                try
                {
                    // The void path is chosen before any key replacement, because a voided
                    // document needs only its id.
                    if (aggregate.DeliveryDocument.DeleteTime != null)
                    {
                        // A deleted DeliveryDocument is a void/delete marker.
                        // It does not require External* replacement.
                        await using (IDbContextTransaction voidTransaction = await _context.Database.BeginTransactionAsync())
                        {
                            try
                            {
                                _logger.LogInformation(
                                    "Processing void/delete for DeliveryDocument {DeliveryDocumentId} in EntranceGoods aggregate {EntranceGoodsId}",
                                    deliveryDocumentId,
                                    entranceGoodsId);

                                // The interpolated id is sent as a SQL parameter, not spliced into
                                // the command text.
                                await _context.Database.ExecuteSqlInterpolatedAsync(
                                    $@"EXEC DeliveryDocumentsVoidDocument @DeliveryDocumentId = {deliveryDocumentId}");

                                await voidTransaction.CommitAsync();

                                _logger.LogInformation(
                                    "Saved void/delete for EntranceGoods aggregate {EntranceGoodsId}",
                                    entranceGoodsId);
                            }
                            catch (Exception)
                            {
                                await voidTransaction.RollbackAsync();

                                _logger.LogWarning(
                                    "Rolled back void/delete for EntranceGoods aggregate {EntranceGoodsId}",
                                    entranceGoodsId);

                                // Rethrown so the outer catch marks the run as incomplete and logs
                                // the error.
                                throw;
                            }
                        }

                        // Skips the normal save; the finally block still clears the tracker.
                        continue;
                    }

                    // Called before the transaction is opened, so it is not covered by the
                    // rollback below.
                    await ReplaceEntranceGoodsAggregateExternalKeysAsync(aggregate);

                    await using (IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync())
                    {
                        try
                        {
                            // A deleted EntranceGood is only logged here and then goes through the
                            // same save as any other aggregate.
                            if (aggregate.EntranceGood.DeleteTime != null)
                            {
                                _logger.LogInformation(
                                    "Processing delete marker for EntranceGoods {EntranceGoodsId}",
                                    entranceGoodsId);
                            }

                            await SaveEntranceGoodsAggregateAsync(aggregate);

                            await transaction.CommitAsync();

                            _logger.LogInformation(
                                "Saved EntranceGoods aggregate {EntranceGoodsId} for DeliveryDocument {DeliveryDocumentId}",
                                entranceGoodsId,
                                deliveryDocumentId);
                        }
                        catch (Exception)
                        {
                            await transaction.RollbackAsync();

                            _logger.LogWarning(
                                "Rolled back EntranceGoods aggregate {EntranceGoodsId}",
                                entranceGoodsId);

                            throw;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // The error is swallowed so the loop moves on to the next aggregate.
                    allAggregatesWereProcessed = false;

                    _logger.LogError(
                        exc,
                        "Failed to process EntranceGoods aggregate {EntranceGoodsId} for DeliveryDocument {DeliveryDocumentId}",
                        entranceGoodsId,
                        deliveryDocumentId);
                }
                finally
                {
                    // Runs after success or failure alike, so pending changes from a failed
                    // aggregate cannot be flushed by the later SaveChangesAsync.
                    _context.ChangeTracker.Clear();
                }
            }

            if (!allAggregatesWereProcessed)
            {
                _logger.LogWarning(
                    "Aggregated SyncInEntranceGoods finished with failed or skipped aggregates; the synchronization timestamp was not updated");

                // Leaves the stored timestamp as it was, so the next run queries from the old
                // point again.
                return;
            }

            // Tracked this time so the changes below are picked up by SaveChangesAsync.
            var integrationTimestamp = await _context.IntegrationTimestamps
                .FirstOrDefaultAsync(x => x.Partner == "IPOS" && x.EntityName == "EntranceGoods");

            if (integrationTimestamp == null)
            {
                // LastExecutionNumber starts at 1 and grows by one on each fully successful run.
                integrationTimestamp = new IntegrationTimestamp
                {
                    Partner = "IPOS",
                    EntityName = "EntranceGoods",
                    Timestamp = syncStartTimeUtc,
                    LastExecutionTime = DateTime.UtcNow,
                    LastExecutionNumber = 1
                };

                _context.IntegrationTimestamps.Add(integrationTimestamp);
            }
            else
            {
                integrationTimestamp.Timestamp = syncStartTimeUtc;
                integrationTimestamp.LastExecutionTime = DateTime.UtcNow;
                integrationTimestamp.LastExecutionNumber += 1;
            }

            // The tracker was cleared after the last aggregate, so only the timestamp row is
            // written here.
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Finished aggregated SyncInEntranceGoods successfully; synchronization timestamp advanced to {TimestampUtc}",
                syncStartTimeUtc);

            await WriteApplicationLogAsync(
                "SyncInByExternalId",
                "EntranceGoods",
                $"SyncIn for EntranceGoods completed successfully. DTOs processed: {aggregates.Count}.",
                true);
        }
        catch (Exception exc)
        {
            // Also catches download and timestamp errors; nothing is rethrown, so the caller sees
            // a normal completion.
            _logger.LogError(exc, "Aggregated SyncInEntranceGoods failed; the synchronization timestamp was not updated");

            // A failure while writing the application log is caught here so it cannot escape the
            // method.
            try
            {
                await WriteApplicationLogAsync(
                    "SyncInByExternalId",
                    "SyncInEntranceGoods",
                    $"Error during SyncIn for EntranceGoods: {GetExceptionMessage(exc)}",
                    false);
            }
            catch (Exception logExc)
            {
                _logger.LogError(logExc, "Error writing ApplicationLog for SyncInEntranceGoods");
            }
        }
    }
    #endregion
}
