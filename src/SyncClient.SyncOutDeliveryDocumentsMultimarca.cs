/*
 * Pushes the current store's delivery documents to the server, one HTTP POST per document, when
 * they are certified and received but not yet transferred. Documents are loaded with their
 * details, serial numbers, movement rows and entrance goods, and every style id they reference is
 * gathered so a single lookup builds the style map. Each document is mapped to a DTO whose style
 * ids are rewritten through that map before posting, leaving the tracked entities untouched. On
 * success the document and its movement rows are stamped with the server's time, and all stamps
 * are persisted by one save at the end.
 */
using AutoMapper;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;

using Dtos;


using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;



namespace SyncClient
{


    public partial class SyncClient
    {

        /// <summary>
        /// Syncs DeliveryDocuments OUT to the server.
        /// </summary>
        /// <returns></returns>

        private async Task SyncOutDeliveryDocumentsMultimarca()
        {

            _logger.LogInformation("Starting SyncOutDeliveryDocumentsMultimarca");



            // The TransferTime == null filter is what marks a document as pending, so a document
            // that fails or is skipped keeps it null and is selected again on the next run.
            var deliveryDocuments = await _context.DeliveryDocuments
                .Include(x => x.DeliveryDocumentDetails).ThenInclude(x => x.DeliveryDocumentSns)
                .Include(x => x.DeliveryDocumentDetails).ThenInclude(d => d.MovementDeliveryDocumentDetails)
                .Include(x => x.DeliveryDocumentDetails).ThenInclude(d => d.MovementEntranceGoodsDeliveryDetails)
                .Include(x => x.EntranceGoods)
                .Where(x => x.StoreId == storeId
                            && x.CertifyTime != null
                            && x.ReceiveTime != null
                            && x.TransferTime == null)
             .ToListAsync();

            _logger.LogInformation("Found {Count} delivery documents", deliveryDocuments.Count);

            if (deliveryDocuments.Count == 0)
            {
                _logger.LogInformation("Ended SyncOutDeliveryDocuments");
                return;
            }

            // A set is used so that a style referenced by several details or movements is looked
            // up only once; for example, style ids 7, 7 and 9 give a lookup list of two ids.
            var styleIds = new HashSet<int>();

            // Build unique style IDs before the loop
            foreach (var deliveryDocument in deliveryDocuments)
            {
                foreach (var detail in deliveryDocument.DeliveryDocumentDetails)
                {
                    // Detail style ids are nullable while movement style ids are not, so only the
                    // detail id needs a HasValue check.
                    if (detail.StyleId.HasValue)
                        styleIds.Add(detail.StyleId.Value);

                    foreach (var movementDetail in detail.MovementDeliveryDocumentDetails)
                        styleIds.Add(movementDetail.StyleId);

                    foreach (var movementDetail in detail.MovementEntranceGoodsDeliveryDetails)
                        styleIds.Add(movementDetail.StyleId);
                }
            }

            // Get the mapping once
            var styleIdMap = await GetLocalStyleExternalCodeMapAsync(styleIds.ToList());

            foreach (var deliveryDocument in deliveryDocuments)
            {
                try
                {

                    // Style ids are rewritten on the DTO only, because the entity is saved back
                    // later and must keep its local ids.
                    var deliveryDocumentDto = _mapper.Map<DeliveryDocumentDto>(deliveryDocument);


                    // Use the pre-built mapping in the loop
                    if (deliveryDocumentDto.DeliveryDocumentDetails != null)
                    {
                        foreach (var detailDto in deliveryDocumentDto.DeliveryDocumentDetails)
                        {
                            if (detailDto.StyleId.HasValue)
                                detailDto.StyleId = GetMappedId(styleIdMap, detailDto.StyleId.Value, "DeliveryDocumentDetail");

                            if (detailDto.MovementDeliveryDocumentDetails != null)
                            {
                                foreach (var movementDto in detailDto.MovementDeliveryDocumentDetails)
                                {
                                    movementDto.StyleId = GetMappedId(styleIdMap, movementDto.StyleId, "MovementDeliveryDocumentDetail");
                                }
                            }

                            if (detailDto.MovementEntranceGoodsDeliveryDetails != null)
                            {
                                foreach (var movementDto in detailDto.MovementEntranceGoodsDeliveryDetails)
                                {
                                    movementDto.StyleId = GetMappedId(styleIdMap, movementDto.StyleId, "MovementEntranceGoodsDeliveryDetail");
                                }
                            }
                        }
                    }

                    var json = System.Text.Json.JsonSerializer.Serialize(deliveryDocumentDto, _jsonOptions);
                    _logger.LogDebug(json);
                    DateTime currentTime;


                    // Deleted documents are never posted and get no TransferTime, so they stay in
                    // the pending query on later runs.
                    if (deliveryDocumentDto.DeleteTime is not null)
                        continue;

                    // The transfer stamp comes from the server's clock, read before the post,
                    // rather than from local time.
                    currentTime = await client.GetFromJsonAsync<DateTime>("Server\\Time");




                    var response = await client.PostAsJsonAsync("DeliveryDocuments", deliveryDocumentDto, _jsonOptions);




                    // Only a success status stamps the rows; any other response logs its body and
                    // leaves the document pending.
                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("DeliveryDocument with id:{DeliveryDocumentId} synced successfully.",
                            deliveryDocumentDto.DeliveryDocumentId);
                        // Movement rows on the tracked entities get the same time as their
                        // document, so the whole document is marked by one consistent stamp.
                        foreach (var detail in deliveryDocument.DeliveryDocumentDetails)
                        {
                            foreach (var movementDetail in detail.MovementDeliveryDocumentDetails)
                                movementDetail.TransferredTime = currentTime;

                            foreach (var movementDetail in detail.MovementEntranceGoodsDeliveryDetails)
                                movementDetail.TransferredTime = currentTime;
                        }

                        deliveryDocument.TransferTime = currentTime;
                    }
                    else
                    {
                        _logger.LogError(await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    // An exception for one document is logged, and the loop moves on to the next,
                    // so one failing document does not stop the rest.
                    _logger.LogError(ex, "Error while syncing DeliveryDocumentId {DeliveryDocumentId}",
                        deliveryDocument.DeliveryDocumentId);
                }

            }

            // One save after the loop writes the stamps of every successful document; if this save
            // is not reached, none of them is recorded as transferred.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Ended SyncOutDeliveryDocuments");

        }



    }
}
