/*
 * Pushes local receiving and invoice records to a remote server over HTTP, using the shared EF
 * context, HTTP client, mapper, JSON options and logger. The first method loads certified entrance
 * goods with their delivery documents, rewrites local style ids through a map read from the
 * database, posts each one, stamps the tracked entities with server time on success, then posts
 * pending movements. The second posts recent invoices in two states and stamps them with a store
 * code. Stamps stay in the change tracker until one SaveChangesAsync at the end of each method,
 * and records that fail are left unstamped so the next run's query picks them up again.
 */
using AutoMapper;
using Entities.Entities;
using Dtos;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Sends entrance goods first and movements second, then saves both in one call; a failure
        /// on one record is logged and does not stop the others.
        /// </summary>
        public async Task SyncOutEntranceGoodsMultimarca()
        {
            _logger.LogInformation("Starting SyncOutEntranceGoodsMultimarca");

            // Only certified receipts not yet accepted (no ReceiveTime) whose delivery document
            // already has a TransferTime are picked up.
            var entranceGoodsToSync = await _context.EntranceGoods
                .Include(x => x.DeliveryDocument)
                    .ThenInclude(ddt => ddt.DeliveryDocumentDetails)
                        .ThenInclude(detail => detail.MovementEntranceGoodsDeliveryDetails)
                               .Where(x => x.CertifyTime != null && x.ReceiveTime == null)
                .Where(x => x.DeliveryDocument != null && x.DeliveryDocument.TransferTime != null)
                       .Where(x => x.StoreId == 1)
                               .ToListAsync();

            _logger.LogInformation("Found {Count} entrance goods to sync", entranceGoodsToSync.Count);

            // An empty batch skips straight to the movement pass, which runs in every case.
            if (entranceGoodsToSync.Count > 0)
            {
                // collect all styleIds used in this batch
                var neededStyleIds = new HashSet<int>();
                // Ids are gathered from the entities, not the DTOs, at both the detail and the
                // movement level, so one lookup covers every id the remap below needs; the set
                // drops duplicates.
                foreach (var eg in entranceGoodsToSync)
                {
                    if (eg.DeliveryDocument != null)
                    {
                        foreach (var detail in eg.DeliveryDocument.DeliveryDocumentDetails)
                        {
                            if (detail.StyleId != null) neededStyleIds.Add(detail.StyleId.Value);
                            foreach (var m in detail.MovementEntranceGoodsDeliveryDetails)
                            {
                                neededStyleIds.Add(m.StyleId);
                            }
                        }
                    }
                }

                // fetch mapping from local DB: LocalStyle.StyleId -> Style.StyleExternalCode
                var mapping = await GetLocalStyleExternalCodeMapAsync(neededStyleIds.ToList());

                // Server time is read once, so every record in the batch gets the same stamp; this
                // call sits outside any try, so if it throws, the method ends before any post or
                // save, movements included.
                DateTime hqrNow = await client.GetFromJsonAsync<DateTime>("Server\\Time");
                foreach (var entranceGood in entranceGoodsToSync)
                {
                    try
                    {
                        // The delivery document is mapped on its own and assigned over whatever
                        // the first map set on the DTO.
                        var entranceGoodDto = _mapper.Map<EntranceGoodDto>(entranceGood);
                        entranceGoodDto.DeliveryDocument = _mapper.Map<DeliveryDocumentDto>(entranceGood.DeliveryDocument);

                        // remap styleIds in the DTO using the mapping we read from local DB
                        if (entranceGoodDto.DeliveryDocument != null && entranceGoodDto.DeliveryDocument.DeliveryDocumentDetails != null)
                        {
                            // Only the DTO is remapped; the tracked entities keep their local
                            // style ids, so nothing remapped reaches the database.
                            foreach (var ddd in entranceGoodDto.DeliveryDocument.DeliveryDocumentDetails)
                            {
                                if (ddd.StyleId != null)
                                {
                                    ddd.StyleId = RemapLocalStyleToHqStyle(mapping, ddd.StyleId.Value, "DeliveryDocumentDetail");
                                }

                                if (ddd.MovementEntranceGoodsDeliveryDetails != null)
                                {
                                    foreach (var m in ddd.MovementEntranceGoodsDeliveryDetails)
                                    {
                                        m.StyleId = RemapLocalStyleToHqStyle(mapping, m.StyleId, "MovementEntranceGoodsDeliveryDetail");
                                    }
                                }
                            }
                        }

                        // serialize and log the DTO we're about to send to HQ
                        var dtoJson = System.Text.Json.JsonSerializer.Serialize(entranceGoodDto, _jsonOptions);
                        _logger.LogDebug(dtoJson);

                        var response = await client.PostAsJsonAsync("EntranceGoods", entranceGoodDto, _jsonOptions);
                        // On success the entity graph is stamped in memory only; the writes reach
                        // the database at the final SaveChangesAsync.
                        if (response.IsSuccessStatusCode)
                        {
                            _logger.LogInformation("EntranceGood with id:{EntranceGoodsId} with {DeliveryDocumentId} delivery document and {DetailsCount} delivery document details synced successfully",
                                entranceGoodDto.EntranceGoodsId, entranceGoodDto.DeliveryDocument?.DeliveryDocumentId, entranceGoodDto.DeliveryDocument?.DeliveryDocumentDetails?.Count ?? 0);

                            // A non-null ReceiveTime drops this record from the query at the top
                            // on later runs.
                            entranceGood.ReceiveTime = hqrNow;
                            if (entranceGood.DeliveryDocument != null)
                            {
                                entranceGood.DeliveryDocument.TransferTime = hqrNow;
                                entranceGood.DeliveryDocument.ReceiveTime = hqrNow;
                                entranceGood.DeliveryDocument.LastUpdateTime = hqrNow;
                                foreach (var ddd in entranceGood.DeliveryDocument.DeliveryDocumentDetails)
                                {
                                    foreach (var m in ddd.MovementEntranceGoodsDeliveryDetails)
                                    {
                                        m.TransferredTime = hqrNow;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The record keeps a null ReceiveTime, so it is posted again on the
                            // next run.
                            _logger.LogError(await response.Content.ReadAsStringAsync());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches mapping, serialization and network errors for this record alone;
                        // the loop goes on with the next one.
                        _logger.LogError(ex, "Exception syncing EntranceGood with id:{EntranceGoodsId}", entranceGood.EntranceGoodsId);
                    }
                }
            }

            // Any movement with no TransferTime is sent, whether or not the entrance-goods pass
            // found work.
            var movementsToSync = await _context.MovementsToDownloads.Where(x => x.TransferTime == null).ToListAsync();
            foreach (var move in movementsToSync)
            {
                try
                {
                    var moveDto = _mapper.Map<MovementsToDownloadDto>(move);
                    var moveJson = System.Text.Json.JsonSerializer.Serialize(moveDto, _jsonOptions);
                    _logger.LogDebug(moveJson);
                    var response = await client.PostAsJsonAsync("MovementToDownload", moveDto, _jsonOptions);
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("MovementToDownload with id:{MovementId} synced successfully", moveDto.MovementId);
                        // This stamp uses the local clock, not the server time read above.
                        move.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception syncing MovementToDownload with id:{MovementId}", move.MovementId);
                }
            }

            // Stamps from both loops are written together here; if the process stops before this
            // line, records already posted stay unstamped and are posted again next run.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Ended SyncOutEntranceGoodsHQR");
        }

        /// <summary>
        /// Re-sends invoices from a rolling 15-day window. Nothing on an invoice records that it
        /// was sent, so the same invoices are posted on every run while they stay in the window and
        /// in a matching state.
        /// </summary>
        public async Task SyncOutEntranceGoodsMultimarcaClosingStore()
        {
            _logger.LogInformation("Starting SyncOutEntranceGoodsMultimarcaClosingStore");

            // DateTime.Today is midnight of the current day, so the window runs from midnight 15
            // days back to midnight today; if emission dates carry a time of day, invoices issued
            // later today fall outside it.
            var endDate = DateTime.Today;
            var startDate = endDate.AddDays(-15);

            var invoicesToSync = await _context.Invoices
                .Include(i => i.InvoiceDetails)
                .ThenInclude(d => d.Movements)
                .Where(i => i.StoreId == 1)
                .Where(i => (i.InvoiceState == "REGISTRADA" || i.InvoiceState == "ENVIADA A CAJA")
                            && i.InvoiceEmissionDate >= startDate
                            && i.InvoiceEmissionDate <= endDate)
                .ToListAsync();

            _logger.LogInformation("Found {Count} invoices to sync since {StartDate}", invoicesToSync.Count, startDate);

            if (invoicesToSync.Count > 0)
            {
                foreach (var invoice in invoicesToSync)
                {
                    try
                    {
                        // The code is written on the tracked entity before mapping, so the DTO
                        // carries it and the save at the end stores it locally too.
                        invoice.InvoiceStore = "C5E1";

                        var invoiceDto = _mapper.Map<InvoiceDto>(invoice);
                        var invoiceJson = JsonSerializer.Serialize(invoiceDto, _jsonOptions);
                        _logger.LogDebug(invoiceJson);

                        var responseInsert = await client.PostAsJsonAsync("Invoices/InvoiceInsert", invoiceDto, _jsonOptions);
                        // The result only changes the log wording; a failed insert is not retried
                        // within this run.
                        var resultInsert = responseInsert.IsSuccessStatusCode
                            ? "successfully"
                            : "with error";

                        if (!responseInsert.IsSuccessStatusCode)
                        {
                            _logger.LogError(await responseInsert.Content.ReadAsStringAsync());
                        }

                        _logger.LogInformation("Invoice with id:{InvoiceId} inserted {Result}", invoice.InvoiceId, resultInsert);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception syncing InvoiceInsert with id:{InvoiceId}", invoice.InvoiceId);
                    }
                }
            }

            // The only tracked change here is the InvoiceStore value set in the loop, applied also
            // to invoices whose post failed.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Ended SyncOutEntranceGoodsMultimarcaClosingStore");
        }
    }
}
