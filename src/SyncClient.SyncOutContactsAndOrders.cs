/*
 * Pushes locally recorded rows to a remote HTTP API, one POST per record, and marks each accepted
 * row by setting its TransferTime. Each method queries rows whose TransferTime is null, so a
 * stamped row is skipped on later runs and a rejected or failed row is sent again. For each row
 * the method loads the related collections the DTO needs, maps it with AutoMapper, logs the JSON,
 * posts it through the shared client and stamps the entity on a success status. An error on one
 * record is logged and the loop moves on. The methods share the class's DbContext, mapper, HTTP
 * client, JSON options and storeId.
 */
using AutoMapper;
using Dtos;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace SyncClient;

public partial class SyncClient
{
    /// <summary>
    /// A status is held back until its contact has a TransferTime, which SyncOutContacts sets once
    /// the contact is accepted, so a status never reaches the server ahead of its contact.
    /// </summary>
    private async Task SyncOutClinicalStatusHQR()
    {
        _logger.LogInformation("Starting SyncOutClinicalStatusHQR");

        // Limited to this store's statuses; Include attaches each status's Contact to the loaded
        // entity.
        var entities = await _context.ClinicalStatuses
            .Include(x => x.Contact)
            .Where(x => x.TransferTime == null && x.StoreId == storeId && x.Contact.TransferTime!= null)
           
            .ToListAsync();

        _logger.LogInformation($"Found {entities.Count} ClinicalStatuses to sync");

        foreach (var entity in entities)
        {
            try
            {
                var dto = _mapper.Map<ClinicalStatusDto>(entity);
                var jsonString = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                _logger.LogDebug(jsonString);

                var response = await client.PostAsJsonAsync($"ClinicalStatus", dto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"ClinicalStatus with id:{dto.ClinicalStatusId} synced out successfully");
                    // The stamp lives only in the change tracker until the single SaveChangesAsync
                    // after the loop; if the process stops before that save, every status already
                    // posted in this run is posted again next time.
                    entity.TransferTime = DateTime.UtcNow; // Mark as synced
                }
                else
                    _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception syncing ClinicalStatus with id:{entity.ClinicalStatusId}: {ex}");
            }
            
        }

        // One save for the whole batch writes every stamp set in the loop together.
        await _context.SaveChangesAsync();
    }

    private async Task SyncOutContactClusterDetails()
    {
        _logger.LogInformation("Starting SyncOutContactClusterDetails");

        // Unlike the clinical statuses, this query has no store filter, so every detail row still
        // lacking a TransferTime is sent.
        var contactClusterDetails = await _context.ContactClusterDetails.Where(ccd => ccd.TransferTime == null)
          
            .ToListAsync();

        _logger.LogInformation($"Found {contactClusterDetails.Count} contact cluster details.");

        foreach (var entity in contactClusterDetails)
        {
            try
            {
                var dto = _mapper.Map<ContactClusterDetailDto>(entity);
                // Serialized without _jsonOptions, so this logged text follows default serializer
                // settings while the POST below uses _jsonOptions.
                string jsonString = System.Text.Json.JsonSerializer.Serialize(dto);
                _logger.LogInformation(jsonString);
                var response = await client.PostAsJsonAsync("ContactClusterDetails", dto, _jsonOptions);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"ContactClusterDetail with id:{dto.ContactClusterDetailId} synced successfully.");
                    // Rows that failed are left null and are picked up again by the next run's
                    // query.
                    entity.TransferTime = DateTime.Now;
                }
                else
                    _logger.LogError($"Something went wrong when inserting contact cluster details with id:{dto.ContactClusterId} into HQ DB");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
           

           
        }

        await _context.SaveChangesAsync();
         _logger.LogInformation("Ended SyncOutContactClusterDetails");
    }

    /// <summary>
    /// Each contact's FidelityCard is loaded with it. Unlike the other methods this one is public,
    /// and it posts the store through the query string rather than in the DTO.
    /// </summary>
    public async Task SyncOutContacts()
    {
        _logger.LogInformation("Starting SyncOutContacts");

        var entities = await _context.Contacts.Where(x => x.TransferTime == null)
           .Include(x => x.FidelityCard)
            .ToListAsync();

        foreach (var entity in entities)
        {
            try
            {
                var dto = _mapper.Map<ContactDto>(entity);
                var jsonString = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                _logger.LogDebug(jsonString);
                // With a storeId of 3 the request path is "Contacts?storeId=3".
                var response = await client.PostAsJsonAsync($"Contacts?storeId={storeId}",dto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Contact with ID {dto.ContactId} synced out");
                    entity.TransferTime = DateTime.Now;
                }
                else
                    _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Something went wrong when inserting Contacts into HQ DB");
            }
            
        }

        await _context.SaveChangesAsync();
        _logger.LogInformation("Ended SyncOutContacts");
    }

    /// <summary>
    /// Only certified orders of this store that have a source supplier and no TransferTime are
    /// sent. Each order's details and their movements are loaded so the mapped DTO carries the
    /// whole tree.
    /// </summary>
    private async Task SyncOutEntranceGoodsOrders()
    {
        _logger.LogInformation("Starting SyncOutEntranceGoodsOrders");

        var entities = await _context.EntranceGoods
            .Include(x => x.EntranceGoodsOrderDetails)
            .ThenInclude(egod => egod.Movements)
            .Where(x => x.CertifyTime != null && x.TransferTime == null && x.StoreId == storeId
                                              && x.SourceSupplierId != null)
            .ToListAsync();

        _logger.LogInformation($"Found {entities.Count} entrance goods to sync");

        foreach (var entity in entities)
        {
            try
            {
                var dto = _mapper.Map<EntranceGoodDto>(entity);
                var jsonString = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                _logger.LogDebug(jsonString);

                // The server's clock is read once per order, before the post, and becomes both
                // timestamps on success. If this request throws, the catch logs it and the order
                // is neither posted nor stamped.
                var serverTime = await client.GetFromJsonAsync<DateTime>("Server\\Time");

                var response = await client.PostAsJsonAsync("EntranceGoods\\Orders", dto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"EntranceGood with id:{dto.EntranceGoodsId} with xxx successfully");
                    // TransferTime is stamped too, so the filter above does not pick the order again.
                    entity.ReceiveTime = serverTime; // Mark as received
                    entity.TransferTime = serverTime;
                }
                else
                    _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception syncing EntranceGood with id:{entity.EntranceGoodsId}: {ex}");
            }

            // Saving inside the loop writes each order's stamps before the next order is handled.
            // The save sits outside the try, so an exception it raises is not caught here.
            await _context.SaveChangesAsync();
        }

        _logger.LogInformation($"Found {entities.Count} entrance goods to sync");
    }

    /// <summary>
    /// Sends the same selection of orders as SyncOutEntranceGoodsOrders, but first swaps each local
    /// StyleId in the DTO for the external code given by the style map.
    /// </summary>
    private async Task SyncOutEntranceGoodsOrdersMultimarca()
    {
        _logger.LogInformation("Starting SyncOutEntranceGoodsOrders");
        

        var entities = await _context.EntranceGoods
            .Include(x => x.EntranceGoodsOrderDetails)
            .ThenInclude(egod => egod.Movements)
            .Where(x => x.CertifyTime != null && x.TransferTime == null && x.StoreId == storeId 
            && x.SourceSupplierId != null)
            .ToListAsync();

        _logger.LogInformation("Found {Count} entrance goods to sync", entities.Count);

        // With nothing to send, the style-map lookup and the server-time request are skipped.
        if (entities.Count == 0)
        {
            _logger.LogInformation("Ended SyncOutEntranceGoodsOrders");
            return;
        }

        // Collects every distinct StyleId from details and movements so the map is fetched once
        // per batch. Example: details with 5 and 7 and movements with 5, 5 and 9 give the set {5,
        // 7, 9} and a single lookup.
        var localStyleIds = new HashSet<int>();
        foreach (var entity in entities)
        {
            foreach (var detail in entity.EntranceGoodsOrderDetails)
            {
                localStyleIds.Add(detail.StyleId);
                foreach (var movement in detail.Movements)
                {
                    localStyleIds.Add(movement.StyleId);
                }
            }
        }

        // The map is keyed by the StyleId as a string and holds string codes, as the lookups below
        // use ToString and int.TryParse.
        var styleMap = await GetStyleIDMapAsync(localStyleIds.ToList());

        // Unlike SyncOutEntranceGoodsOrders, one server time is read for the whole batch. This
        // call is outside any try, so if it fails the method ends with the exception before any
        // order is posted.
        var serverTime = await client.GetFromJsonAsync<DateTime>("Server\\Time");

        foreach (var entity in entities)
        {
            try
            {
                var entranceGoodsDto = _mapper.Map<EntranceGoodDto>(entity);

                // Remapping works on the DTO only, so the StyleIds stored on the local entities
                // are left unchanged.
                if (entranceGoodsDto.EntranceGoodsOrderDetails != null)
                {
                    foreach (var detailDto in entranceGoodsDto.EntranceGoodsOrderDetails)
                    {
                        // Example: local StyleId 42 becomes the key "42". If the map gives "1042",
                        // the DTO is sent with 1042. A missing key or a non-numeric code makes the
                        // order throw.
                        var localStyleId = detailDto.StyleId.ToString();
                        if (styleMap.TryGetValue(localStyleId, out var externalCodeString)
                            && int.TryParse(externalCodeString, out var externalCodeInt))
                        {
                            detailDto.StyleId = externalCodeInt;
                        }
                        else
                        {
                            // The catch below takes this exception, so the whole order is skipped
                            // and left unstamped for the next run while the remaining orders
                            // continue. One bad style blocks the entire order, including styles
                            // that mapped correctly.
                            throw new Exception($"Missing or invalid ExternalCode for local StyleId {localStyleId} in EntranceGoodsOrderDetail.");
                        }

                        if (detailDto.Movements != null)
                        {
                            foreach (var movDto in detailDto.Movements)
                            {
                                var movLocalStyleId = movDto.StyleId.ToString();
                                if (styleMap.TryGetValue(movLocalStyleId, out var movExtCodeString)
                                    && int.TryParse(movExtCodeString, out var movExtCodeInt))
                                {
                                    movDto.StyleId = movExtCodeInt;
                                }
                                else
                                {
                                    // The same rule applies to movements: every movement's style
                                    // must map, or the whole order is skipped.
                                    throw new Exception($"Missing or invalid ExternalCode for local StyleId {movLocalStyleId} in EntranceGoodsOrderDetail.Movement.");
                                }
                            }
                        }
                    }
                }

                var jsonString = System.Text.Json.JsonSerializer.Serialize(entranceGoodsDto, _jsonOptions);
                _logger.LogDebug(jsonString);

               

                var response = await client.PostAsJsonAsync("EntranceGoods\\Orders", entranceGoodsDto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("EntranceGood with id:{EntranceGoodsId} synced successfully", entranceGoodsDto.EntranceGoodsId);
                    entity.ReceiveTime = serverTime;
                    entity.TransferTime = serverTime;
                }
                else
                {
                    // The error body is awaited here, and the order keeps a null TransferTime so
                    // it is retried later.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError(errorContent);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception syncing EntranceGood with id:{EntranceGoodsId}", entity.EntranceGoodsId);
            }

            // The order is saved before the next one is processed, as in
            // SyncOutEntranceGoodsOrders.
            await _context.SaveChangesAsync();
        }

        _logger.LogInformation("Ended SyncOutEntranceGoodsOrders");
    }

    /// <summary>
    /// Every untransferred fidelity transaction is sent, with no store filter. Stamps are in UTC
    /// and are saved once after the loop.
    /// </summary>
    private async Task SyncOutFidelityTransactions()
    {
        _logger.LogInformation("Starting SyncOutFidelityTransactions");

        // An empty result skips the loop, and the final save then has nothing to write.
        var entities = await _context.FidelityTransactions.Where(x => x.TransferTime == null).ToListAsync();

        _logger.LogInformation($"Found {entities.Count} FidelityTransactions to sync");

        foreach (var entity in entities)
        {
            try
            {
                var dto = _mapper.Map<FidelityTransactionDto>(entity);
                var jsonString = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                _logger.LogDebug(jsonString);

                var response = await client.PostAsJsonAsync("FidelityTransactions", dto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"FidelityTransaction with id:{dto.TransactionId} synced out successfully");
                    entity.TransferTime = DateTime.UtcNow; // Mark as synced
                }
                else
                    _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception syncing FidelityTransaction with id:{entity.TransactionId}: {ex}");
            }
        }

        await _context.SaveChangesAsync();
    }


    /// <summary>
    /// Each inventory's details and containers are loaded with it so the DTO carries both
    /// collections. There is no store filter, and all stamps are saved together after the loop.
    /// </summary>
    private async Task SyncOutInventories()
    {
        _logger.LogInformation("Starting SyncOutInventories");

        var entities = await _context.Inventories
            .Include(x => x.InventoryDetails)
            .Include(x => x.InventoryContainers)
            .Where(x => x.TransferTime == null)
             
            .ToListAsync();

        foreach (var entity in entities)
        {
            try
            {
                var dto = _mapper.Map<InventoryDto>(entity);
                var jsonString = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                _logger.LogDebug(jsonString);

                var response = await client.PostAsJsonAsync("Inventories", dto, _jsonOptions);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Inventory with ID {entity.InventoryId} synced out");
                    entity.TransferTime = DateTime.Now;
                }
                else
                    _logger.LogError(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Something went wrong when inserting Inventories into HQ DB");
            }
        }

        // Only inventories accepted in this run carry a new TransferTime, so this save persists
        // just those.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Ended SyncOutInventories");
    }
}
