/*
 * Uploads this store's certified, received and not yet transferred delivery documents to the
 * server and marks them as transferred locally. Each document is mapped to a DTO, logged as JSON
 * and posted. A success response stamps the document and its movement rows with the current time.
 * Failures are logged and the loop moves on, and one save at the end writes every stamp.
 */
using System.Text.Json;
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
namespace SyncClient;

public partial class SyncClient
{
    public async Task SyncOutDeliveryDocuments()
    {
        _logger.LogInformation("Starting SyncOutDeliveryDocuments");
        // The includes load the details the mapper needs and the movement rows that get stamped
        // after a successful upload.
        var documents= await _context.DeliveryDocuments.Include(x => x.DeliveryDocumentDetails)
           .ThenInclude(d => d.DeliveryDocumentSns)
           .Include(x => x.DeliveryDocumentDetails)
           .ThenInclude(d => d.MovementDeliveryDocumentDetails)
           .Include(x => x.DeliveryDocumentDetails)
           .ThenInclude(d => d.MovementEntranceGoodsDeliveryDetails)
           .Include(x => x.EntranceGoods)
           .Where(x => x.StoreId == storeId 
                       && x.CertifyTime != null 
                       && x.ReceiveTime != null 
                       && x.TransferTime == null)
           .ToListAsync();
        _logger.LogInformation($"Found {documents.Count} delivery documents");
        foreach (var document in documents)
        {
            try
            {
                var deliveryDocumentDto=_mapper.Map<DeliveryDocumentDto>(document);
                var docJson=JsonSerializer.Serialize(deliveryDocumentDto,_jsonOptions);
                _logger.LogDebug(docJson);
                // Deleted documents are never posted or stamped, so they keep a null TransferTime
                // and match the query again on every run.
                if (deliveryDocumentDto.DeleteTime == null)
                {
                    var serverDateTime= await client.GetFromJsonAsync<DateTime>(@"Server\Time");
                    var response =
                    await client.PostAsJsonAsync("DeliveryDocuments", deliveryDocumentDto, _jsonOptions);
                // Stamps are set only on a success status, so a rejected document stays eligible
                // for the next run.
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"DeliveryDocument with id:{deliveryDocumentDto.DeliveryDocumentId} synced successfully.");
                    foreach (var detail in document.DeliveryDocumentDetails)
                    {
                        foreach (var movement in detail.MovementDeliveryDocumentDetails)
                        {
                            movement.TransferredTime = DateTime.Now;
                        }

                        foreach (var movement in detail.MovementEntranceGoodsDeliveryDetails)
                        {
                            movement.TransferredTime = DateTime.Now;
                        }
                    }

                    document.TransferTime = DateTime.Now;
                }
                else
                {
                    _logger.LogError( response.Content.ReadAsStringAsync().Result);
                }
                    
                }
                
            }
            catch (Exception e)
            {
                // Catching per document keeps one failure from stopping the rest.
                _logger.LogError( e.ToString());
            }
        }

        // If this save throws, no stamps persist, even for documents the server already accepted.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Ended SyncOutDeliveryDocuments");
    }
}
