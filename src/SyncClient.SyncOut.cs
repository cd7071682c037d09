/*
 * Pushes store records that have not yet been transferred from the local database to a remote HTTP
 * API, one record at a time. Each method loads pending rows through `_context`, usually filtered
 * by a null transfer timestamp and the current `storeId`. It maps each row to a DTO with
 * `_mapper`, posts it through the shared `client` with `_jsonOptions`, and stamps a transfer time
 * on the tracked entity only when the response is successful. A failed response or an exception is
 * logged, and the record stays pending so a later run picks it up again. Stamps reach the database
 * only through `_context.SaveChangesAsync`, which every method except the store-orders one calls
 * once after its loop.
 */
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Sends each pending receipt of this store with only its HQ movements, meaning those whose
        /// product has a null `CreateCompanyId`. A receipt with no such movements is skipped
        /// without a stamp, so every later run loads and evaluates it again.
        /// </summary>
        public async Task SyncOutReceiptsMultimarca()
        {
            _logger.LogInformation("Starting SyncOutReceipts");
            // Style and Product are loaded for the HQ filter below, and discounts are loaded so
            // the mapper can carry them. `AsSplitQuery` sends a separate SQL query for each
            // included collection instead of one wide join, so the two Movements branches do not
            // multiply each other's rows.
            List<Receipt> receipts = await _context.Receipts
             .Include(r => r.Movements)
                 .ThenInclude(m => m.Style)
                     .ThenInclude(s => s.Product)
             .Include(r => r.Movements)
                 .ThenInclude(m => m.MovementDiscounts)
             .Where(r => r.TransferredTime == null && r.StoreId == storeId)
             .AsSplitQuery()
             .ToListAsync();

            _logger.LogInformation($"Found {receipts.Count} receipts to evaluate.");

            foreach (var receipt in receipts)
            {
                try
                {
                    // The filter reads through `Style.Product`. If a movement has a null Style or
                    // Product, a `NullReferenceException` is thrown, caught below and logged, and
                    // the receipt stays pending.
                    var hqMovements = receipt.Movements.Where( m => m.Style.Product.CreateCompanyId == null).ToList();

                    if (!hqMovements.Any())
                    {
                        _logger.LogInformation($"Skipping receipt {receipt.ReceiptId} because it has no HQ movements.");
                        continue;
                    }

                    var dto = _mapper.Map<ReceiptDto>(receipt);

                    // Whatever the mapper produced from the full receipt is discarded. The payload
                    // then has no day-close link, invoices or payments, and only the HQ movements
                    // added below.
                    dto.StoreDayCloseId = null;
                    dto.Invoices = new List<InvoiceDto>();
                    dto.Movements = new List<MovementDto>();
                    dto.ReceiptPayments = new List<ReceiptPaymentDto>();

                    foreach (var movement in hqMovements)
                    {
                        var movementDto = _mapper.Map<MovementDto>(movement);

                        // A null discount list is replaced with an empty one. Later code and the
                        // serialized payload then always see a list for every movement.
                        if (movementDto.MovementDiscounts == null)
                            movementDto.MovementDiscounts = new List<MovementDiscountDto>();

                        dto.Movements.Add(movementDto);
                    }

                    // Movement keys are translated first. Then the discounts of all HQ movements
                    // are flattened into one list, so their keys can be translated in a single
                    // call.
                    await ReplaceDtoInternalKeysWithExternalKeys<MovementDto, Movement>(dto.Movements);

                    var movementDiscounts = dto.Movements
                     .SelectMany(x => x.MovementDiscounts ?? new List<MovementDiscountDto>())
                     .ToList();

                    await ReplaceDtoInternalKeysWithExternalKeys<MovementDiscountDto, MovementDiscount>(movementDiscounts);

                    // Totals are recomputed from the HQ movements alone, and a null counts as
                    // zero. For example, nets of 10.00 and null with discounts of 1.50 and 0.50
                    // give `TotalAmount` 10.00 and `DiscountValue` 2.00.
                    dto.TotalAmount = dto.Movements.Sum(x => x.NetRowValueVatIncluded ?? 0);
                    dto.DiscountValue = dto.Movements.Sum(x => x.RowDiscountValue ?? 0);

                    var response = await client.PostAsJsonAsync("Receipts", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        // Only the receipt and its HQ movements are stamped, so non-HQ movements
                        // keep a null `TransferredTime`. The change is tracked in memory until the
                        // save after the loop.
                        receipt.TransferredTime = DateTime.Now;

                        foreach (var m in hqMovements)
                        {
                            m.TransferredTime = DateTime.Now;
                        }

                        _logger.LogInformation($"Receipt {receipt.ReceiptId} synced with {hqMovements.Count} HQ movements.");
                    }
                    else
                    {
                        // The server's error body is logged, and the receipt is left unstamped so
                        // the next run retries it.
                        string error = await response.Content.ReadAsStringAsync();
                        _logger.LogError($"Failed syncing receipt {receipt.ReceiptId}: {error}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception syncing receipt {receipt.ReceiptId}");
                }
            }

            // There is one save for all receipts. If the process stops before this line, receipts
            // that were already posted stay unstamped and are sent again on the next run.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Ended SyncOutReceipts");
        }

        /// <summary>
        /// Unlike the other methods, this query has no `storeId` filter, so every session with a
        /// null `TransferTime` in the local database is posted.
        /// </summary>
        private async Task SyncOutSessionsHQR()
        {
            _logger.LogInformation("Starting SyncOutSessionsHQR");

            List<Session> sessions = await _context.Sessions
                .Where(x => x.TransferTime == null)
                .ToListAsync();

            _logger.LogInformation($"Found {sessions.Count} sessions");

            foreach (var entity in sessions)
            {
                try
                {                    
                    var dto = _mapper.Map<SessionDto>(entity);

                    // This serialization feeds only the debug log. `PostAsJsonAsync` serializes
                    // the DTO again with the same options.
                    string json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);

                    var response = await client.PostAsJsonAsync("SessionsHQR", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Session with id:{dto.SessionId} synced successfully");

                        // The entity is tracked by `_context`, so this stamp is written by the
                        // save after the loop.
                        entity.TransferTime = DateTime.Now;
                         
                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                    continue;
                }
            }
            await _context.SaveChangesAsync();
            _logger.LogInformation("Ended SyncOutSessionsHQR");
        }
        /// <summary>
        /// For each pending day close of this store, posts the close first and then each of its VAT
        /// rows. The close and its loaded money movements are stamped only when the close and every
        /// VAT row were accepted.
        /// </summary>
        private async Task SyncOutStoreDayClose()
        {
            _logger.LogInformation("Starting SyncOutStoreDayClose");

            List<StoreDayClose> entities = await _context.StoreDayCloses
                    .Include(x => x.MoneyMovements)
                    .Where(x => x.TransferTime == null && x.StoreId == storeId)
                    .ToListAsync();

            // VAT rows for all pending closes are fetched in one query using the collected ids.
            // Each close's rows are then picked out in memory, which avoids a query per close.
            List<Guid> storeDayCloseIds = (from x in entities
                                           select x.StoreDayCloseId).ToList();

            List<StoreDayCloseVat> allStoreDayCloseVats = await _context.StoreDayCloseVats
                .Where(x => storeDayCloseIds.Contains(x.StoreDayCloseId))
                .ToListAsync();

            foreach (StoreDayClose entity in entities)
            {
                try
                {
                    bool storeDayCloseSynced = false;
                    bool allVatsSynced = true;

                    var storeDayCloseDto = _mapper.Map<StoreDayCloseDto>(entity);

                    var storeDayCloseResponse = await client.PostAsJsonAsync("StoreDayCloses", storeDayCloseDto, _jsonOptions);

                    if (storeDayCloseResponse.IsSuccessStatusCode)
                    {
                        storeDayCloseSynced = true;
                    }
                    else
                    {
                        _logger.LogError(await storeDayCloseResponse.Content.ReadAsStringAsync());
                        // If the close itself is rejected, none of its VAT rows are posted and
                        // nothing is stamped.
                        continue;
                    }

                    List<StoreDayCloseVat> relevantStoreDayCloseVats = allStoreDayCloseVats
                        .Where(x => x.StoreDayCloseId == entity.StoreDayCloseId)
                        .ToList();

                    foreach (StoreDayCloseVat storeDayCloseVat in relevantStoreDayCloseVats)
                    {
                        var storeDayCloseVatDto = _mapper.Map<StoreDayCloseVatDto>(storeDayCloseVat);

                        var storeDayCloseVatResponse = await client.PostAsJsonAsync("StoreDayCloseVats", storeDayCloseVatDto, _jsonOptions);

                        // A rejected VAT row does not stop the remaining rows. The close stays
                        // unstamped, so the next run posts the close and all of its VAT rows
                        // again, including the ones that were accepted.
                        if (!storeDayCloseVatResponse.IsSuccessStatusCode)
                        {
                            allVatsSynced = false;
                            _logger.LogError(await storeDayCloseVatResponse.Content.ReadAsStringAsync());
                        }
                    }
                    if (storeDayCloseSynced && allVatsSynced)
                    {
                        entity.TransferTime = DateTime.Now;

                        // The money movements come from the `Include` above and are stamped
                        // together with their close.
                        foreach (MoneyMovement entityMoneyMovement in entity.MoneyMovements)
                        {
                            entityMoneyMovement.TransferTime = DateTime.Now;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }
            }
            await _context.SaveChangesAsync();
            _logger.LogInformation("Ended SyncOutStoreDayClose");
        }
        /// <summary>
        /// Posts pending month closes of this store one by one, stamping each accepted one with UTC
        /// time. All stamps are saved after the loop.
        /// </summary>
        private async Task SyncOutStoreMonthClosesHQR()
        {
            _logger.LogInformation("Starting SyncOutStoreMonthClosesHQR");

            List<StoreMonthClose> entities = await _context.StoreMonthCloses
                    .Where(x => x.TransferTime == null)
                    .Where(x => x.StoreId == storeId)
                    .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} StoreMonthCloses to sync");

            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<StoreMonthCloseDto>(entity);

                    string json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);
                    var response = await client.PostAsJsonAsync("StoreMonthCloses", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"StoreMonthClose with id:{dto.StoreMonthCloseId} synced out successfully");

                        // The stamp is held in the tracked entity until `SaveChangesAsync` at the
                        // end of the method.
                        entity.TransferTime = DateTime.UtcNow;

                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Exception syncing StoreMontheClose with id:{entity.StoreMonthCloseId}: {ex}");
                    continue;
                }
            }
            await _context.SaveChangesAsync();
        }
        
        /// <summary>
        /// Selects orders created by this store that are neither certified by the store nor
        /// transferred. Details are included so the mapper can carry them in the DTO.
        /// </summary>
        private async Task SyncOutStoreOrdersHQR()
        {
            _logger.LogInformation("Starting SyncOutStoreOrders");

            List<StoreOrder> entities = await _context.StoreOrders
                    .Include(x => x.StoreOrderDetails)
                    .Where(x =>x.StoreCertifyTime == null)  
                    .Where(x => x.TransferredTime == null)
                    .Where(x => x.CreateStoreId == storeId)
                    .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} store orders to sync");

            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<StoreOrderDto>(entity);

                    string json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);
                    var response = await client.PostAsJsonAsync("StoreOrders", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"StoreOrderDetails with id:{dto.StoreOrderId} successfully");

                        // An accepted order is stamped with UTC time. Its details get no stamp of
                        // their own.
                        entity.TransferredTime = DateTime.UtcNow;

                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Exception syncing StoreOder with id:{entity.StoreOrderId}: {ex}");
                }
                // The save runs inside the loop, after each order whether or not it succeeded.
                // Each accepted order's stamp is persisted at once, even if a later post fails or
                // throws.
                await _context.SaveChangesAsync();
            }            
        }
        /// <summary>
        /// Posts this store's pending prescribers one by one and stamps accepted ones with UTC
        /// time. All stamps are saved together after the loop.
        /// </summary>
        private async Task SyncOutStorePrescribers()
        {
            _logger.LogInformation("Starting SyncOutStorePrescribers");

            List<Prescriber> entities = await _context.Prescribers
                    .Where(x => x.TransferTime == null)
                    .Where(x => x.StoreId == storeId)
                    .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} Prescribers to sync");

            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<PrescriberDto>(entity);

                    string json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);
                    // On an exception thrown here, the prescriber keeps a null `TransferTime` and
                    // is retried on the next run.
                    var response = await client.PostAsJsonAsync("Prescribers", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Prescriber with id:{dto.PrescriberId} synced out successfully");

                        entity.TransferTime = DateTime.UtcNow;
                    }
                    else
                    {

                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Exception syncing Prescriber with id:{entity.PrescriberId}: {ex}");
                    continue;
                }
            }
            await _context.SaveChangesAsync();
        }
        /// <summary>
        /// Posts this store's pending year closes in the same pattern as the month closes. Accepted
        /// ones are stamped with UTC time and saved once after the loop.
        /// </summary>
        private async Task SyncOutStoreYearClosesHQR()
        {
            _logger.LogInformation("Starting SyncOutStoreYearClosesHQR");

            List<StoreYearClose> entities = await _context.StoreYearCloses
                    .Where(x => x.TransferTime == null)
                    .Where(x => x.StoreId == storeId)
                    .ToListAsync();

            _logger.LogInformation($"Found {entities.Count} StoreYearCloses to sync");

            foreach (var entity in entities)
            {
                try
                {
                    var dto = _mapper.Map<StoreYearCloseDto>(entity);

                    string json = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(json);
                    var response = await client.PostAsJsonAsync("StoreYearCloses", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"StoreYearCloses with id:{dto.StoreYearCloseId} synced out successfully");

                        // A rejected or failed year close keeps a null `TransferTime` and is
                        // loaded again next run.
                        entity.TransferTime = DateTime.UtcNow;

                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Exception syncing StoreYearClose with id:{entity.StoreYearCloseId}: {ex}");
                    continue;
                }
            }
            await _context.SaveChangesAsync();
        }

    }
}
