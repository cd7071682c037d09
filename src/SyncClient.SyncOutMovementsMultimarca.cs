/*
 * Sends this store's unsent outbound movements to the remote MovementsHQR endpoint one at a time,
 * and stamps each one the server accepts. The query loads movements with their serial numbers,
 * discounts and style/product. GetLocalStyleExternalCodeMapAsync then builds a local-to-remote
 * style map once for the whole batch. Each movement is mapped to a DTO, has its style translated,
 * is posted, and gets TransferredTime set and saved on success. Any movement that is skipped,
 * rejected or throws keeps a null TransferredTime, so the next run picks it up again.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        public async Task SyncOutMovementsHQRMultimarca()
        {
            _logger.LogInformation("Starting SyncOutMovementsHQR");

            // The GroupJoin works as a left join on the related client, so a movement whose client
            // exists but has no TransferTime waits until that contact has been sent. Movements
            // tied to a receipt, delivery document or entrance goods line are excluded, as are
            // those from other stores and those whose product has a CreateCompanyId.
            List<Movement> movements = await _context.Movements
                .Include(x => x.MovementSns)
                .Include(x => x.MovementDiscounts)
                .Include(x => x.Style)
                    .ThenInclude(s => s.Product)
                .GroupJoin(_context.Contacts,
                    m => m.RelatedClientId,
                    c => (Guid?)c.ContactId,
                    (m, c) => new { Movement = m, Contact = c.FirstOrDefault() })
                .Where(x => x.Movement.TransferredTime == null &&
                            (x.Contact == null || x.Contact.TransferTime != null) &&
                            x.Movement.ReceiptId == null &&
                            x.Movement.DeliveryDocumentDetailsId == null &&
                            x.Movement.EntranceGoodsDeliveryDetailId == null &&
                            x.Movement.EntranceGoodsOrderDetailId == null &&
                            x.Movement.StoreId == storeId &&
                            x.Movement.Style.Product.CreateCompanyId == null)
                .Select(x => x.Movement)
                .ToListAsync();

            _logger.LogInformation($"Found {movements.Count} movements with {movements.Sum(x => x.MovementSns.Count)} movementSns and {movements.Sum(x => x.MovementDiscounts.Count)} movement discounts");
            _logger.LogInformation("Found {MovementsCount} movements with {MovementSnsCount} movementSns and {MovementDiscountsCount} movement discounts", 
                movements.Count, 
                movements.Sum(x => x.MovementSns.Count), 
                movements.Sum(x => x.MovementDiscounts.Count));

            // Distinct ids keep the style lookup to one entry per style, even when many movements
            // share it.
            List<int> localStyleIds = movements
                .Select(x => x.StyleId)
                .Distinct()
                .ToList();

            Dictionary<int, int> localStyleIdToRemoteStyleId = await GetLocalStyleExternalCodeMapAsync(localStyleIds);

            foreach (var movement in movements)
            {
                try
                {
                    MovementDto movementDto = _mapper.Map<MovementDto>(movement);
                    // The payload never carries the local inventory reference.
                    movementDto.InventoryId = null;

                    // A style with no remote counterpart skips the movement before any request is
                    // made.
                    if (!TryMapMovementStyleToRemote(movementDto, localStyleIdToRemoteStyleId))
                    {
                        _logger.LogWarning("Skipping non-fidelity movement {MovementId} because style mapping failed. Local StyleId: {StyleId}",
                            movementDto.MovementId,
                            movementDto.StyleId);
                        continue;
                    }

                    string payload = JsonSerializer.Serialize(movementDto, _jsonOptions);
                    _logger.LogDebug(payload);

                    // The POST uses the same _jsonOptions as the debug payload, so the logged JSON
                    // matches what is sent.
                    HttpResponseMessage response = await client.PostAsJsonAsync($"MovementsHQR", movementDto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("Movement with id:{MovementId} synced successfully with {DiscountsCount} discounts and {SnsCount} serial numbers.",
                            movementDto.MovementId,
                            movementDto.MovementDiscounts?.Count ?? 0,
                            movementDto.MovementSns?.Count ?? 0);

                        // Mark the movement as synced
                        movement.TransferredTime = DateTime.UtcNow;
                        // Saving after each success keeps earlier stamps even if a later movement
                        // throws.
                        await _context.SaveChangesAsync();
                    }
                    else
                    {
                        // The response body is logged, and the movement stays unstamped for retry.
                        var content = await response.Content.ReadAsStringAsync();
                        _logger.LogError("Failed syncing movement {MovementId}. Response: {Response}", movementDto.MovementId, content);
                    }
                }
                catch (Exception ex)
                {
                    // Catching per movement lets the rest of the batch continue.
                    _logger.LogError(ex, "Error while syncing non-fidelity movement with id {MovementId}", movement.MovementId);
                }
            }

            // Commits any change still tracked by the context after the loop.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Ended SyncOutMovementsHQR");
        }
    }
}
