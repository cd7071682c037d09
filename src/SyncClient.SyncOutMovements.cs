/*
 * Sends this store's pending stock movements to the remote server, one HTTP POST per movement. It
 * loads the movements that have not been transferred, along with their serial numbers and
 * discounts. Each one is mapped to MovementDto and posted with the shared HttpClient, and
 * TransferredTime is stamped on success. One SaveChangesAsync at the end stores all the stamps, so
 * a failed movement stays pending for the next run.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        public async Task SyncOutMovementsHQR()
        {
            _logger.LogInformation("Starting SyncOutMovementsHQR");

            // Picks untransferred movements of storeId that have no delivery, entrance-goods,
            // inventory or receipt link. Its related contact must be either absent or already
            // transferred, so a movement waits until its client has been sent.
            var pending = await _context.Movements
                .Include(x => x.MovementSns)
                .Include(x => x.MovementDiscounts)
                .GroupJoin(_context.Contacts,
                    m => m.RelatedClientId,
                    c => (Guid?)c.ContactId,
                    (m, c) => new { Movement = m, Contact = c.FirstOrDefault() })
                .Where(x => x.Movement.TransferredTime == null)
                .Where(x => x.Contact == null || x.Contact.TransferTime != null)
                .Where(x => x.Movement.DeliveryDocumentDetailsId == null
                    && x.Movement.EntranceGoodsDeliveryDetailId == null
                    && x.Movement.EntranceGoodsOrderDetailId == null
                    && x.Movement.InventoryId == null
                    && x.Movement.ReceiptId == null)
                .Where(x => x.Movement.StoreId == storeId)
                .Select(x => x.Movement)
                .ToListAsync();

            _logger.LogInformation($"Found {pending.Count} movements with {pending.Sum(x => x.MovementSns.Count)} movementSns " +
                $"and {pending.Sum(x => x.MovementDiscounts.Count)} movement discounts");

            foreach (var movement in pending)
            {
                // An error on one movement is only logged, and the loop continues, leaving that
                // movement's TransferredTime null.
                try
                {
                    var dto = _mapper.Map<MovementDto>(movement);

                    var serialized = JsonSerializer.Serialize(dto, _jsonOptions);
                    _logger.LogDebug(serialized);

                    var response = await client.PostAsJsonAsync("MovementsHQR", dto, _jsonOptions);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"Movement with id:{dto.MovementId} synced successfully with" +
                            $" {dto.MovementDiscounts.Count} discounts and" +
                            $" {dto.MovementSns.Count} serial numbers.");

                        // This changes only the tracked entity in memory; it is written by the
                        // save after the loop.
                        movement.TransferredTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogError(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }
            }

            // If this save fails, movements already posted stay untransferred and will be posted
            // again next run.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Ended SyncOutMovementsHQR");
        }
    }
}
