/*
 * Pushes local records to a remote service over HTTP: product containers, money movements,
 * progressives, prospects, purchase orders and receipts. Each sync method loads candidate rows
 * through the shared EF context, maps each row to a DTO with AutoMapper, and posts it as JSON with
 * the shared HTTP client. When the server returns a success status, the method sets a transfer
 * timestamp on the tracked entity. In the methods that select rows by a null timestamp, rows that
 * fail keep that null value and are loaded again on the next run. Most methods also restrict rows
 * to the instance's storeId.
 */
using AutoMapper;
using Dtos;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;


namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Posts inventory containers one at a time and saves after each success, so earlier marks
        /// survive a later failure. The try wraps the whole loop, so a single exception ends the
        /// run and leaves the remaining containers for next time.
        /// </summary>
        private async Task SyncOutInventoriesProductContainers()
        {
            try
            {

                _logger.LogInformation("Starting SyncOut InventoriesProductContainers");

                // The Include loads the detail lines so the mapped DTOs carry them. The type
                // filter is an OR: it takes codes IB and AR, plus any container whose type has
                // IsSyncEnabled set, whatever its code.
                var productContainers = await _context.ProductContainers
                    .Include(pc => pc.ProductContainerDetails)
                    .Where(pc => pc.TransferTime == null) //registros no transferidos
                    .Where(pc => pc.StoreId == storeId) //registros de la tienda actual
                    .Where(pc => pc.ProductContainerType.Code == "IB" || pc.ProductContainerType.Code == "AR" || pc.ProductContainerType.IsSyncEnabled == true)
                    .ToListAsync();

                var productContainerDtos = new List<ProductContainerDto>();
                // Mapping into the existing list fills it with one DTO per entity. Those DTOs are
                // later matched back to their entities by ProductContainerId.
                _mapper.Map(productContainers, productContainerDtos);


                foreach (var productContainerDto in productContainerDtos)
                {
                    var response = await client.PostAsJsonAsync("ProductContainers/InventoryProductContainers", productContainerDto);


                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"ProductContainer with ID {productContainerDto.ProductContainerId} synced out");

                        // The DTO holds no reference to its entity, so the tracked entity is found
                        // again by id. If no entity matches, nothing is stamped and the container
                        // is posted again next run.
                        var entity = productContainers.FirstOrDefault(pc => pc.ProductContainerId == productContainerDto.ProductContainerId);
                        if (entity != null)
                        {
                            entity.TransferTime = DateTime.UtcNow;
                            await _context.SaveChangesAsync();
                        }
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A 404 is only logged. TransferTime stays null, so the same container is
                        // posted again on the next run.
                        _logger.LogInformation($"ProductContainer with ID {productContainerDto.ProductContainerId} not found in HQ DB");
                    }
                    else
                    {
                        _logger.LogInformation($"Something went wrong with syncing ProductContainer {productContainerDto.ProductContainerId}");
                    }
                }

                _logger.LogInformation("Ended SyncOutProductContainers");

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Something went wrong when inserting ProductContainers into HQ DB");
            }
        }

        /// <summary>
        /// Each movement's post has its own try, so one failure does not stop the rest. All stamps
        /// are written by the single SaveChangesAsync after the loop. If that save throws,
        /// movements that were accepted remotely stay unstamped and are posted again next run.
        /// </summary>
        private async Task SyncOutMoneyMovementsHQR()
        {
            _logger.LogInformation("Starting SyncOutMoneyMovements");

            // Cargar los registros de MoneyMovements
            var moneyMovements = await _context.MoneyMovements
                .Where(x => x.StoreId == storeId)
                .Where(x => x.TransferTime == null)
                .ToListAsync();

            foreach (var entity in moneyMovements)
            {
                try
                {
                    var dto = _mapper.Map<MoneyMovementDto>(entity);

                    // This serialization exists only for the debug log. PostAsJsonAsync serializes
                    // the DTO again with the same options.
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(jsonPayload);

                    var response = await client.PostAsJsonAsync("MoneyMovements", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"MoneyMovement with ID {dto.MoneyMovementId} synced out");

                        // Update transfer time
                        entity.TransferTime = DateTime.Now;
                    }
                    else
                    {
                        // .Result blocks until the error body is read. The movement keeps a null
                        // TransferTime, so it is retried next run.
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Something went wrong when inserting ProductContainers into HQ DB");
                }
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Ended SyncOutMoneyMovements");
        }

        /// <summary>
        /// Rewrites dto.StyleId in place, using styleMap keyed by the local style id. For example,
        /// with the map {5: 12}, a StyleId of 5 becomes 12 and the method returns true. A style
        /// missing from the map returns false and leaves the DTO unchanged.
        /// </summary>
        private bool TryMapMovementStyleToRemote(MovementDto dto, Dictionary<int, int> styleMap)
        {
            if (!styleMap.TryGetValue(dto.StyleId, out var remoteStyleId))
            {
                return false;
            }

            dto.StyleId = remoteStyleId;
            return true;
        }

        /// <summary>
        /// Selects only packing-list containers, meaning type code PIL. Each one is posted on its
        /// own and stamped in memory on success. All stamps are persisted together after the loop.
        /// </summary>
        private async Task SyncOutProductContainers()
        {
            _logger.LogInformation("Starting SyncOutProductContainers");

            // Cargar las entidades en la base de datos local que son Packing Lists
            var productContainers = await _context.ProductContainers
                .Where(x => x.StoreId == storeId)
                .Where(x => x.ProductContainerType.Code == "PIL")
                .Where(x => x.TransferTime == null)
                .ToListAsync();


            foreach (var entity in productContainers)
            {
                try
                {
                    var dto = _mapper.Map<ProductContainerDto>(entity);

                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(jsonPayload);

                    var response = await client.PostAsJsonAsync("ProductContainers", dto, _jsonOptions);


                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"ProductContainer with ID {dto.ProductContainerId} synced out");

                        entity.TransferTime = DateTime.UtcNow;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {

                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                        // continue only skips what is left of this iteration, which is nothing. A
                        // 404 therefore ends like any other failure: the row stays unstamped.
                        continue;
                    }
                    else
                    {
                        _logger.LogInformation($"Something went wrong with syncing ProductContainer {dto.ProductContainerId}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Something went wrong when inserting ProductContainers into HQ DB");
                }
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Ended SyncOutProductContainers");
        }

        /// <summary>
        /// Selects progressives by store only, with no transfer filter. It sets no timestamp and
        /// never calls SaveChanges, so every progressive of the store is posted on every run.
        /// Failures are only logged.
        /// </summary>
        private async Task SyncOutProgressives()
        {
            _logger.LogInformation("Starting SyncOutProgressives");

            var progressives = await _context.Progressives
                .Where(x => x.StoreId == storeId)
                .ToListAsync();

            _logger.LogInformation($"Found {progressives.Count} progressives to sync");

            foreach (var entity in progressives)
            {
                try
                {
                    var dto = _mapper.Map<ProgressiveDto>(entity);
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(jsonPayload);

                    var response = await client.PostAsJsonAsync("Progressives", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Progressive with id:{dto.ProgressiveId} synced out successfully");
                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError($"Exception syncing Progressive with id:{entity.ProgressiveId}: {e}");
                }
            }
        }


        /// <summary>
        /// Prospects are selected only by a null TransferTime, with no store filter, so every
        /// untransferred prospect in the local database is posted. Successes are stamped, and the
        /// stamps are saved once after the loop.
        /// </summary>
        private async Task SyncOutProspects()
        {
            _logger.LogInformation("Starting SyncOutProspects");

            var prospects = await _context.Prospects
                .Where(x => x.TransferTime == null)
                .ToListAsync();

            _logger.LogInformation($"Found {prospects.Count} Prospects to sync");

            foreach (var entity in prospects)
            {
                try
                {
                    var dto = _mapper.Map<ProspectDto>(entity);
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(jsonPayload);

                    var response = await client.PostAsJsonAsync("Prospects", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Prospect with id:{dto.ProspectsId} synced out successfully");

                        entity.TransferTime = DateTime.UtcNow;
                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError($"Exception syncing Prospect with id:{entity.ProspectsId}: {e}");
                }
            }
            await _context.SaveChangesAsync();

        }

        private async Task SyncOutPurchaseOrders()
        {
            _logger.LogInformation("Starting SyncOutPurchaseOrders");

            // ThenInclude loads each product's styles so the mapped DTO carries the whole order
            // tree. Only orders in state CRT are sent. The null check excludes orders that have no
            // state loaded.
            var purchaseOrders = await _context.PurchaseOrders
                .Include(x => x.PurchaseOrderState).Include(x => x.PurchaseOrderProducts).ThenInclude(p => p.PurchaseOrderStyles)
                .Where(x => x.TransferTime == null)
                .Where(x => x.StoreId == storeId)
                .Where(x => x.PurchaseOrderState != null && x.PurchaseOrderState.Code == "CRT") // que esten en estado craedo
                .ToListAsync();

            _logger.LogInformation($"Found {purchaseOrders.Count} PurchasOrders to sync");

            foreach (var entity in purchaseOrders)
            {
                try
                {
                    var dto = _mapper.Map<PurchaseOrderDto>(entity);
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(jsonPayload);

                    var response = await client.PostAsJsonAsync("PurchaseOrders", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"PurchaseOrder with id:{dto.PurchaseOrderId} synced out successfully");

                        // Once stamped, the order is no longer selected, even though its state is
                        // still CRT.
                        entity.TransferTime = DateTime.UtcNow;
                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError($"Exception syncing PurchaseOrder with id:{entity.PurchaseOrderId}: {e}");
                }
            }

            await _context.SaveChangesAsync();

        }

        /// <summary>
        /// Receipts are posted together with the movements, payments and discounts loaded by the
        /// Includes. A successful post stamps the receipt and each of its movements, and one save
        /// at the end persists all the stamps.
        /// </summary>
        public async Task SyncOutReceipts()
        {
            _logger.LogInformation("Starting SyncOutReceipts");

            var receipts = await _context.Receipts
                .Include(x => x.Movements)
                .Include(x => x.ReceiptPayments)
                .Include(x => x.ReceiptDiscounts)
                .Where(r => r.TransferredTime == null && r.StoreId == storeId)
                .ToListAsync();

            // Each Sum counts child rows across all loaded receipts. For example, two receipts
            // with 3 and 1 payments are logged as 4 payments.
            _logger.LogInformation($"Found {receipts.Count} receipts with {receipts.Sum(x => x.ReceiptDiscounts.Count)} receipt discounts, {receipts.Sum(x => x.ReceiptPayments.Count)} receipt payments and {receipts.Sum(x => x.Movements.Count)} movements.");

            foreach (var entity in receipts)
            {
                try
                {

                    var dto = _mapper.Map<ReceiptDto>(entity);

                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(jsonPayload);

                    var response = await client.PostAsJsonAsync<ReceiptDto>("Receipts", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Receipt with id:{dto.ReceiptId} synced successfully, with {dto.ReceiptPayments.Count} payments, {dto.ReceiptDiscounts.Count} discounts and {dto.Movements.Count} movements.");

                        entity.TransferredTime = DateTime.Now;

                        foreach (var movement in entity.Movements)
                        {
                            // Movements are stamped only inside the success branch of their
                            // receipt's post, so a movement is never marked sent without its
                            // receipt. Each DateTime.Now call is separate, so the stamps can
                            // differ slightly from the receipt's.
                            movement.TransferredTime = DateTime.Now; // Update the transferred time for each movement
                        }
                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    // Logs the full exception text. The receipt stays unstamped and the loop moves
                    // on to the next receipt.
                    _logger.LogError(ex.ToString());
                }
            }

            // One save persists the receipt and movement stamps from this run together. If it
            // throws, every receipt posted in this run is sent again next time.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Ended SyncOutReceipts");

        }
    }
}
