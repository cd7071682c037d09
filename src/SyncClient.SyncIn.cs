/*
 * Copies data from head office into the local database through the shared _context, HTTP client
 * and _logger. Most incremental syncs take the newest local ModifyTime as a watermark, fetch newer
 * records through GetBigDtos and upsert them. The Multimarca variants first swap head-office ids
 * for local ones. An entrance-goods aggregate is checked for missing styles, staged through a
 * find-then-map upsert and saved once, after which its identity-keyed serial tables are saved
 * under IDENTITY_INSERT. Other helpers delete local item templates and product images whose ids
 * head office no longer lists, and run raw SQL that refreshes product image icons.
 */
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http.Json;
using EF = Entities.Entities;

namespace SyncClient
{
    public partial class SyncClient
    {


        async Task<bool> HasRequiredEntranceGoodsAggregateReferencesAsync(EntranceGoodsAggregateDto aggregateDto)
        {
            var storeIds = new HashSet<int>
            {
                aggregateDto.DeliveryDocument.StoreId,
                aggregateDto.EntranceGood.StoreId
            };

            AddValue(storeIds, aggregateDto.DeliveryDocument.DestinationStoreId);
            AddValue(storeIds, aggregateDto.EntranceGood.SourceStoreId);

            foreach (var movement in aggregateDto.Movements)
            {
                storeIds.Add(movement.StoreId);
                AddValue(storeIds, movement.RelatedStoreId);
                AddValue(storeIds, movement.CreateStoreId);
            }

            // StyleIds from document details, order details and movements go into one set, with
            // null detail StyleIds dropped and duplicates collapsed, so each style is queried
            // once.
            var styleIds = aggregateDto.DeliveryDocumentDetails
                .Where(x => x.StyleId.HasValue)
                .Select(x => x.StyleId!.Value)
                .Concat(aggregateDto.EntranceGoodsOrderDetails.Select(x => x.StyleId))
                .Concat(aggregateDto.Movements.Select(x => x.StyleId))
                .ToHashSet();

            // Contains on the in-memory set becomes an IN list, so one query returns whichever of
            // the requested styles exist locally.
            var existingStyleIds = await _context.Styles
                .Where(x => styleIds.Contains(x.StyleId))
                .Select(x => x.StyleId)
                .ToListAsync();

            // For example, styleIds {5, 7, 9} with only 5 and 9 in Styles leaves [7]; the warning
            // then logs "7" and the method returns false.
            var missingStyles = styleIds.Except(existingStyleIds).ToList();
            if (missingStyles.Count == 0)
            {
                return true;
            }

            _logger.LogWarning(
                "Critical FK validation failed. Missing  Styles: {StyleIds}",
                string.Join(",", missingStyles));
            return false;
        }


        /// <summary>
        /// Adds the value only when it is present, so a null nullable never reaches the set;
        /// duplicates are ignored by the HashSet itself.
        /// </summary>
        static void AddValue<T>(HashSet<T> values, T? value)
            where T : struct
        {
            if (value.HasValue)
            {
                values.Add(value.Value);
            }
        }


        async Task SaveEntranceGoodsAggregateAsync(EntranceGoodsAggregateDto aggregateDto)
        {
            // Every group below is only staged on the context; nothing reaches the database until
            // the SaveChangesAsync that follows them.
            await UpsertEntranceGoodsAggregateDtosAsync<DeliveryDocumentDto, EF.DeliveryDocument, Guid>(
                new List<DeliveryDocumentDto> { aggregateDto.DeliveryDocument },
                x => x.DeliveryDocumentId);

            await UpsertEntranceGoodsAggregateDtosAsync<DeliveryDocumentDetailDto, EF.DeliveryDocumentDetail, Guid>(
                aggregateDto.DeliveryDocumentDetails,
                x => x.DeliveryDocumentDetailsId);

            await UpsertEntranceGoodsAggregateDtosAsync<EntranceGoodDto, EF.EntranceGood, Guid>(
                new List<EntranceGoodDto> { aggregateDto.EntranceGood },
                x => x.EntranceGoodsId);

            await UpsertEntranceGoodsAggregateDtosAsync<EntranceGoodsDistributionDto, EF.EntranceGoodsDistribution, Guid>(
                aggregateDto.EntranceGoodsDistributions,
                x => x.EntranceGoodsDistributionId);

            await UpsertEntranceGoodsAggregateDtosAsync<EntranceGoodsOrderDetailDto, EF.EntranceGoodsOrderDetail, Guid>(
                aggregateDto.EntranceGoodsOrderDetails,
                x => x.EntranceGoodsOrderDetailId);

            await UpsertEntranceGoodsAggregateDtosAsync<MovementDto, EF.Movement, Guid>(
                aggregateDto.Movements,
                x => x.MovementId);

            await UpsertEntranceGoodsAggregateDtosAsync<MovementSnDto, EF.MovementSn, Guid>(
                aggregateDto.MovementSns,
                x => x.MovementSnid);

            await UpsertEntranceGoodsAggregateDtosAsync<MovementDiscountDto, EF.MovementDiscount, Guid>(
                aggregateDto.MovementDiscounts,
                x => x.MovementDiscountId);

            // This flushes every staged row, so the identity-insert saves below write only their
            // own table's rows while IDENTITY_INSERT is on for it.
            await _context.SaveChangesAsync();

            // The two serial tables are saved one after the other because each needs its own
            // IDENTITY_INSERT ON for the save that writes its explicit keys.
            await SaveIdentityInsertAggregateDtosAsync<DeliveryDocumentSnDto, EF.DeliveryDocumentSn, int>(
                aggregateDto.DeliveryDocumentSns,
                x => x.DeliveryDocumentSnid,
                "dbo.DeliveryDocumentSN");

            await SaveIdentityInsertAggregateDtosAsync<EntranceGoodsOrderSnDto, EF.EntranceGoodsOrderSn, int>(
                aggregateDto.EntranceGoodsOrderSns,
                x => x.EntranceGoodsOrderSnid,
                "dbo.EntranceGoodsOrderSN");
        }


        async Task SaveIdentityInsertAggregateDtosAsync<TDto, TEntity, TKey>(
            List<TDto> dtos,
            Func<TDto, TKey> dtoKeySelector,
            string tableName)
            where TEntity : class, new()
        {
            // An empty list returns before any SQL runs, so IDENTITY_INSERT is never switched on
            // for nothing.
            if (dtos.Count == 0)
            {
                return;
            }

            // The SET statements come only from this fixed table of names; any other tableName
            // throws before anything is staged or executed.
            var (identityInsertOnSql, identityInsertOffSql) = tableName switch
            {
                "dbo.DeliveryDocumentSN" =>
                    ("SET IDENTITY_INSERT dbo.DeliveryDocumentSN ON", "SET IDENTITY_INSERT dbo.DeliveryDocumentSN OFF"),
                "dbo.EntranceGoodsOrderSN" =>
                    ("SET IDENTITY_INSERT dbo.EntranceGoodsOrderSN ON", "SET IDENTITY_INSERT dbo.EntranceGoodsOrderSN OFF"),
                _ =>
                    throw new InvalidOperationException($"IDENTITY_INSERT is not allowed for aggregate table {tableName}.")
            };

            // The rows are staged first, so the SaveChangesAsync below, run while IDENTITY_INSERT
            // is on, writes them with the keys carried by the DTOs.
            await UpsertEntranceGoodsAggregateDtosAsync<TDto, TEntity, TKey>(dtos, dtoKeySelector);

            // The flag records whether ON succeeded, so OFF is sent only in that case and is still
            // sent when SaveChangesAsync throws.
            var identityInsertEnabled = false;
            try
            {
                await _context.Database.ExecuteSqlRawAsync(identityInsertOnSql);
                identityInsertEnabled = true;
                await _context.SaveChangesAsync();
            }
            finally
            {
                if (identityInsertEnabled)
                {
                    await _context.Database.ExecuteSqlRawAsync(identityInsertOffSql);
                }
            }
        }



        async Task UpsertEntranceGoodsAggregateDtosAsync<TDto, TEntity, TKey>(
            List<TDto> dtos,
            Func<TDto, TKey> dtoKeySelector)
            where TEntity : class, new()
        {
            if (dtos.Count == 0)
            {
                return;
            }

            // Keys are deduplicated so each existing row is looked up once.
            var dtoKeys = dtos
                .Select(dtoKeySelector)
                .Distinct()
                .ToList();

            var existingEntities = await LoadExistingSyncEntitiesAsync<TEntity>(dtoKeys);

            foreach (var dto in dtos)
            {
                var key = dtoKeySelector(dto);
                // A key with no stored row leaves entity null, which marks the DTO as new.
                existingEntities.TryGetValue(key, out var entity);
                var isNewEntity = entity == null;
                entity ??= new TEntity();

                // Mapping writes the DTO's values onto either the loaded entity or the fresh one,
                // so both paths share one mapping.
                _mapper.Map(dto, entity);
                NormalizeEmptyByteArrays(entity);

                // New entities are added for insert; a loaded entity that is already tracked needs
                // no call, because its mapped changes are picked up when the context saves.
                if (isNewEntity)
                {
                    _context.Set<TEntity>().Add(entity);
                }
                else if (_context.Entry(entity).State == EntityState.Detached)
                {
                    // Update is used only for a detached entity, which attaches it and marks it
                    // modified so its values are written on save.
                    _context.Set<TEntity>().Update(entity!);
                }
            }
        }

        /// <summary>
        /// The rows whose primary key is one of the keys, keyed by that value; keys with no row are
        /// left out.
        /// </summary>
        async Task<Dictionary<object, TEntity>> LoadExistingSyncEntitiesAsync<TEntity>(System.Collections.IEnumerable keys)
            where TEntity : class
        {
            var existingEntities = new Dictionary<object, TEntity>();
            foreach (var key in keys)
            {
                // FindAsync returns an instance the context already tracks without a query;
                // otherwise it queries by primary key, so there is one lookup per key.
                var entity = await _context.Set<TEntity>().FindAsync(key);
                if (entity != null)
                {
                    existingEntities[key] = entity;
                }
            }

            return existingEntities;
        }

        async Task SyncInExternalMovements()
        {
            string url = "Movements\\ExternalMovements";

            // Max is null when there are no rows or every ModifyTime is null; the fixed early date
            // then makes the request ask for everything.
            DateTime maxModifyTime = _context.Movements.Max(x => x.ModifyTime) ?? new DateTime(1900, 01, 01);

            // The "o" round-trip format keeps the time's full precision, and escaping turns
            // characters such as ':' into %3A so the value is a safe query string.
            url += $"?lastUpdateTime={Uri.EscapeDataString(maxModifyTime.ToString("o"))}";

            var dtos = await GetBigDtos<MovementDto, EF.Movement>(url);

            await UpsertDtos<MovementDto, EF.Movement>(
                "Movements",
                dto => new object[] { dto.MovementId },
                false,
                dtos);
        }

        async Task SyncInExternalMovementsMultimarca()
        {
            string url = "Movements\\ExternalMovements";

            // The watermark comes only from movements received for this store and created
            // elsewhere, so locally created movements do not push it forward.
            DateTime maxModifyTime = _context.Movements
                .Where(x => x.CreateStoreId != x.StoreId && x.StoreId == storeId)
                .Max(x => x.ModifyTime) ?? new DateTime(1900, 01, 01);

            url += $"?lastUpdateTime={Uri.EscapeDataString(maxModifyTime.ToString("o"))}";

            var dtos = await GetBigDtos<MovementDto, EF.Movement>(url);

            if(dtos.Count() == 0)
            {
                _logger.LogInformation("No ProductContainers to sync.");
                return;
            }

            // The map is keyed by the incoming style id as text and gives the local style id as
            // text.
            var styleIDMap = await GetStyleIDMapAsync(dtos.Select(x => x.StyleId).ToList());

            foreach (var movementDto in dtos)
            {
                // For example, incoming StyleId 120 mapped to "45" becomes 45, and a mapped value
                // that is not an integer becomes 0; ids missing from the map are left unchanged.
                if (styleIDMap.TryGetValue(movementDto.StyleId.ToString(), out var newStyleID))
                {
                    movementDto.StyleId = int.TryParse(newStyleID, out var parsed) ? parsed : 0;
                }
            }

            await UpsertDtos<MovementDto, EF.Movement>(
                "Movements",
                dto => new object[] { dto.MovementId },
                false,
                dtos);
        }



        async Task SyncInItemTemplates()
        {
            string url = "ItemTemplates";

            DateTime maxModifyTime = _context.ItemTemplates.Max(x => x.ModifyTime) ?? new DateTime(1900, 01, 01);

            url += $"?lastUpdateTime={Uri.EscapeDataString(maxModifyTime.ToString("o"))}";

            var dtos = await GetBigDtos<ItemTemplateDto, EF.ItemTemplate>(url);

            CheckDtos(dtos, "ItemTemplates");

            // Details are taken out and the parents' collections set to null, so the template
            // upsert carries no children and the details are upserted separately once their
            // templates exist.
            var itemTemplateDetails = dtos.SelectMany(x => x.ItemTemplateDetails).ToList();
            foreach (var dto in dtos)
            {
                dto.ItemTemplateDetails = null;
            }

            // Stale templates are deleted before the upsert, and row types are synced before the
            // templates that refer to them.
            await DeleteItemTemplatesNotFoundInHQ();

            await SyncIn<ItemTemplateRowTypeDto, EF.ItemTemplateRowType>(
                "ItemTemplateRowTypes",
                dto => new object[] { dto.RowType! },
                false);

            await UpsertDtos<ItemTemplateDto, EF.ItemTemplate>(
                "ItemTemplates",
                dto => new object[] { dto.ItemTemplateId },
                true,
                dtos);

            await UpsertDtos<ItemTemplateDetailDto, EF.ItemTemplateDetail>(
                "ItemTemplateDetails",
                dto => new object[] { dto.ItemTemplateDetailId },
                true,
                itemTemplateDetails);
        }

        async Task DeleteItemTemplatesNotFoundInHQ()
        {
            try
            {
                // The status and the whole body are logged before EnsureSuccessStatusCode, so the
                // content of a failed reply still appears in the log.
                var response = await client.GetAsync("ItemTemplates/Ids");
                var content = await response.Content.ReadAsStringAsync();

                _logger.LogInformation("Status: {Status}", response.StatusCode);
                _logger.LogInformation("Response: {Content}", content);

                response.EnsureSuccessStatusCode();


                var hqItemTemplateIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(content);

                // A null or empty list skips the delete, so an empty reply never removes every
                // local template.
                if(hqItemTemplateIds != null && hqItemTemplateIds.Count() > 0)
                {
                    // For ids [3, 8] the batch reads "DELETE FROM ItemTemplateDetails where
                    // ItemTemplateId NOT IN(3,8) DELETE FROM ItemTemplates ...", removing details
                    // before their templates in one round trip.
                    string sqlCommand = $"DELETE FROM ItemTemplateDetails where ItemTemplateId NOT IN(" +
                            $"{String.Join(",", hqItemTemplateIds)}) ";

                    sqlCommand += $"DELETE FROM ItemTemplates where ItemTemplateId NOT IN(" +
                            $"{String.Join(",", hqItemTemplateIds)})";

                    await _context.Database.ExecuteSqlRawAsync(sqlCommand);
                }
            }
            catch(Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        async Task SyncInItemTemplatesMultimarca()
        {
            try
            {
                string url = "ItemTemplates";

                DateTime maxModifyTime = _context.ItemTemplates.Max(x => x.ModifyTime) ?? new DateTime(1900, 01, 01);

                url += $"?lastUpdateTime={Uri.EscapeDataString(maxModifyTime.ToString("o"))}";

                var dtos = await GetBigDtos<ItemTemplateDto, EF.ItemTemplate>(url);

                CheckDtos(dtos, "ItemTemplates");

                var itemTemplateDetails = dtos.SelectMany(x => x.ItemTemplateDetails).ToList();
                foreach (var dto in dtos)
                {
                    dto.ItemTemplateDetails = null;
                }


                await DeleteItemTemplatesNotFoundInHQ();

                await SyncIn<ItemTemplateRowTypeDto, EF.ItemTemplateRowType>(
                    "ItemTemplateRowTypes",
                    dto => new object[] { dto.RowType! },
                    false);

                // Only the templates are rewritten to internal keys; the details collected earlier
                // are upserted as received.
                await ReplaceDtoExternalKeysWithInternalKeys<ItemTemplateDto, EF.ItemTemplate>(dtos, false, true);

                await UpsertDtos<ItemTemplateDto, EF.ItemTemplate>(
                    "ItemTemplates",
                    dto => new object[] { dto.ItemTemplateId },
                    true,
                    dtos);


                await UpsertDtos<ItemTemplateDetailDto, EF.ItemTemplateDetail>(
                    "ItemTemplateDetails",
                    dto => new object[] { dto.ItemTemplateDetailId },
                    true,
                    itemTemplateDetails);
            }
            catch (Exception ex)
            {
                try
                {
                    await WriteApplicationLogAsync(
                        "SyncInByExternalId",
                        "SyncInItemTemplates",
                        $"Error during SyncIn for ItemTemplates  : {GetExceptionMessage(ex)}",
                        false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for SyncInItemTemplates");
                }
            }
        }

        async Task SyncInProductContainers()
        {
            string url = "ProductContainers";

            DateTime maxModifyTime = _context.ProductContainers.Max(x => x.ModifyTime) ?? new DateTime(1900, 01, 01);

            url += $"?lastUpdateTime={Uri.EscapeDataString(maxModifyTime.ToString("o"))}";

            var dtos = await GetBigDtos<ProductContainerDto, EF.ProductContainer>(url);

            CheckDtos(dtos, "ProductContainers");

            // The details of every incoming container are deleted and saved before the upsert,
            // which lets those containers bring their full set of details back.
            await DeleteProductContainerDetails(dtos.Select(x => x.ProductContainerId).ToList());

            await UpsertDtos<ProductContainerDto, EF.ProductContainer>(
               "ProductContainers",
                dto => new object[] { dto.ProductContainerId },
                false,
                dtos);
        }

        /// <summary>
        /// All details of the given containers are loaded, removed and saved at once; an empty id
        /// list removes nothing, but SaveChangesAsync still runs.
        /// </summary>
        async Task DeleteProductContainerDetails(List<int> productContainerIds)
        {
            List<ProductContainerDetail> productContainerDetails = _context
                .Set<ProductContainerDetail>()
                .Where(x => productContainerIds.Contains(x.ProductContainerId))
                .ToList();
            _context.RemoveRange(productContainerDetails);
            await _context.SaveChangesAsync();
        }

        public async Task SyncInProductImagesPOS()
        {
            try
            {

                // Images are synced first, then icons are refreshed for every product, then images
                // head office no longer has are deleted; an exception at any step skips the later
                // ones and is only logged.
                await SyncInBigModifyTime<ProductImageDto, EF.ProductImage>(
                "ProductImages",
                dto => new object[] { dto.ProductImageId },
                x => x.ModifyTime,
                true);
                await SetProductsImageIcons();
                await DeleteProductImagesNotFoundInHQ();
            }
            catch(Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// The multimarca form of SyncInProductImagesPOS: head office sends its own product ids,
        /// so each image is pointed at the local product first (GetProductIdMapAsync) and images
        /// of products the store lacks are skipped. Saved in batches, then the icons of the
        /// products concerned are refreshed and images head office no longer has are deleted.
        /// </summary>
        public async Task SyncInProductImagesPOSMultimarca()
        {
            try
            {
                // The watermark is read with MaxAsync; the same early-date fallback covers an
                // empty table.
                DateTime maxModifyTime = await _context.ProductImages.MaxAsync(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
                var dtos = await GetBigDtos<ProductImageDto, EF.ProductImage>($"ProductImages?lastUpdateTime={Uri.EscapeDataString(maxModifyTime.ToString("o"))}");
                CheckDtos(dtos, "ProductImages");

                // OfType<string> drops images with a null ProductId before the lookup.
                var productIdMap = await GetProductIdMapAsync(dtos.Select(x => x.ProductId).OfType<string>());
                var mappedDtos = new List<ProductImageDto>();
                foreach (var dto in dtos)
                {
                    // Ids are trimmed before lookup, and a matched DTO gets the local id in place
                    // of the head-office one.
                    if (dto.ProductId != null && productIdMap.TryGetValue(dto.ProductId.Trim(), out var localProductId))
                    {
                        dto.ProductId = localProductId;
                        mappedDtos.Add(dto);
                    }
                    else
                    {
                        _logger.LogWarning("Product {ProductId} of ProductImage {ProductImageId} not found locally", dto.ProductId, dto.ProductImageId);
                    }
                }

                // Each batch is upserted on its own; for example, 1,200 images with a batch size
                // of 500 go in batches of 500, 500 and 200.
                foreach (var batch in mappedDtos.Chunk(productImagesBatchSize))
                {
                    await UpsertDtos<ProductImageDto, EF.ProductImage>("ProductImages", dto => new object[] { dto.ProductImageId }, true, batch.ToList());
                }

                // Icons are refreshed only for the local products of images that were mapped.
                await UpdateProductImageIcons(mappedDtos.Select(x => x.ProductId!));
                await DeleteProductImagesNotFoundInHQ();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        public async Task DeleteProductImagesNotFoundInHQ()
        {
            // GetFromJsonAsync throws on a failed status, so no deletion runs when head office
            // cannot be read.
            var hqProductImagesIds = await client.GetFromJsonAsync<List<int>>("ProductImages\\Ids");

            // A null or empty list deletes nothing, so an empty reply never clears every image.
            if (hqProductImagesIds != null && hqProductImagesIds.Count > 0)
            {
                var hqProductImagesSet = hqProductImagesIds.ToHashSet();
                // All local ids are read untracked, then compared in memory against the
                // head-office set.
                var productImageIdsToDelete = (await _context.ProductImages
                    .AsNoTracking()
                    .Select(x => x.ProductImageId)
                    .ToListAsync())
                    .Where(x => !hqProductImagesSet.Contains(x))
                    .ToList();

                var totalDeleted = 0;
                // For example, 2,500 ids with a delete batch size of 1,000 run three statements of
                // 1,000, 1,000 and 500 ids.
                foreach (var productImageIds in productImageIdsToDelete.Chunk(productImagesDeleteBatchSize))
                {
                    var productImageIdsText = string.Join(",", productImageIds);

                    // TOP matches the chunk size, so it never cuts a chunk short; READPAST skips
                    // rows other sessions hold locked, which stay until a later run.
                    var sqlCommand =
                        $"DELETE TOP ({productImagesDeleteBatchSize}) FROM ProductImages WITH (ROWLOCK, READPAST) " +
                        $"WHERE ProductImageId IN({productImageIdsText})";

                    // The count returned is the number of rows the statement affected, which feeds
                    // the running total in the log.
                    var deleted = await _context.Database.ExecuteSqlRawAsync(sqlCommand);
                    totalDeleted += deleted;

                    _logger.LogInformation(
                        "Deleted {DeletedCount} ProductImages not found in HQ, total deleted {TotalDeleted}",
                        deleted,
                        totalDeleted);
                }
            }


        }


        public async Task SetProductsImageIcons(IEnumerable<string> productIds)
        {
            // A null argument is logged and thrown; an empty sequence yields no chunks, so no SQL
            // runs.
            if (productIds == null)
            {
                _logger.LogError("Doğal No değerleri null");
                throw new ArgumentNullException(nameof(productIds));
            }

            // The timers fall back to 2 when their table is missing or holds null. The first two
            // statements reset matching export-log rows to Status 0 with a description; the last
            // two move products that have an icon row from ImageStatus 0 to 2 and then copy the
            // icon into Resim_Kucuk, setting ImageStatus to 1. Every statement is limited to the
            // given ids.
            string sqlCommand = @"
DECLARE @timerYellow INT = CASE WHEN OBJECT_ID('dbo.TimerYellow', 'U') IS NULL 
    THEN 2 ELSE (SELECT ISNULL(Deger, 2) FROM dbo.TimerYellow) END
DECLARE @timerProduct INT = CASE WHEN OBJECT_ID('dbo.TimerProduct', 'U') IS NULL 
    THEN 2 ELSE (SELECT ISNULL(Deger, 2) FROM dbo.TimerProduct) END

UPDATE bel SET ObjectState = 2201, Status = 0,
	Description = 'TF No Sync: ' + CAST(isnull(il.ProductImageId, '') AS VARCHAR(10))
FROM BarkodTF..BilginesExportLog bel
INNER JOIN dbo.Products p ON p.DogalNo = bel.ID
INNER JOIN dbo.ImageIcon ii WITH (HOLDLOCK) ON ii.BarkodNo = p.IcerikTarifiKisaTr
LEFT JOIN BarkodTF..ImageLog il ON il.IMGName COLLATE SQL_Latin1_General_CP1254_CI_AS = 
	CONVERT(VARCHAR(64),HASHBYTES('MD5',ii.SagSistem_Rusya + '_D'),2)+'_30.jpg'
WHERE ii.Status IN (1, 2, 4) AND bel.Status = 1 
AND DATEDIFF(second, ISNULL(bel.ReceiptTime, '2000-01-01'), GETDATE()) > 30 
AND DATEDIFF(second, bel.InsertTime, GETDATE()) < @timerYellow 
AND CONVERT(NVARCHAR(MAX),bel.LastSqlError) != ii.SagSistem_Rusya
AND bel.ID IN ({ProductIds})

UPDATE bel SET ObjectState = 2201, Status = 0,
	PacketReceived = PacketReceived - 1,
	Description = 'Barkod TF no image: ' + CAST(isnull(il.ProductImageId, '') AS VARCHAR(10))
FROM BarkodTF..BilginesExportLog bel
INNER JOIN dbo.Products p ON p.DogalNo = bel.ID
INNER JOIN dbo.ImageIcon ii WITH (HOLDLOCK) ON ii.BarkodNo = p.IcerikTarifiKisaTr
LEFT JOIN BarkodTF..ImageLog il ON il.IMGName COLLATE SQL_Latin1_General_CP1254_CI_AS = 
	CONVERT(VARCHAR(64),HASHBYTES('MD5',ii.SagSistem_Rusya + '_D'),2)+'_30.jpg'
WHERE ii.Status IN (1, 2, 4) AND bel.Status = 0 AND bel.ObjectState IN (2, 60, 2200, 520, 1554) 
AND DATEDIFF(second, ISNULL(bel.ToSendTime, '2000-01-01'), GETDATE()) > @timerProduct 
AND CONVERT(NVARCHAR(MAX),bel.LastSqlError) != ii.SagSistem_Rusya
AND bel.ID IN ({ProductIds});

UPDATE p SET p.ImageStatus = 2
FROM dbo.Products p
INNER JOIN dbo.ImageIcon ii WITH (HOLDLOCK) ON ii.BarkodNo = p.IcerikTarifiKisaTr
WHERE ii.Status IN (1, 2, 4) AND p.ImageStatus = 0 AND p.DogalNo IN ({ProductIds})

UPDATE p SET p.Resim_Kucuk = ii.SagSistem_Rusya, p.ImageStatus = 1, p.LastUpdateTime = GETDATE()
FROM dbo.Products p
INNER JOIN dbo.ImageIcon ii ON ii.BarkodNo = p.IcerikTarifiKisaTr
WHERE ii.Status IN (1, 2, 4) AND p.ImageStatus = 2 AND p.DogalNo IN ({ProductIds})
";

            foreach (var productsChunk in productIds.Chunk(productImageIconBatchSize))
            {
                // For a chunk of three ids this builds "{0},{1},{2}"; the tripled braces in the
                // interpolated string yield one literal brace around each index.
                var productIdPlaceholders = string.Join(",", productsChunk.Select((_, index) => $"{{{index}}}"));
                // ExecuteSqlRawAsync turns each {n} into a parameter bound to the matching chunk
                // value, so the ids travel as parameters. Every {ProductIds} occurrence reuses the
                // same placeholders, so each statement uses one parameter per id in the chunk.
                await _context.Database.ExecuteSqlRawAsync(
                    sqlCommand.Replace("{ProductIds}", productIdPlaceholders),
                    productsChunk.Cast<object>().ToArray());
            }
        }

        /// <summary>
        /// The overload with no arguments runs the same four statements with no id filter, so it
        /// covers every matching product and export-log row.
        /// </summary>
        public async Task SetProductsImageIcons()
        {
            string sqlCommand = $@"
DECLARE @timerYellow INT = CASE WHEN OBJECT_ID('dbo.TimerYellow', 'U') IS NULL 
    THEN 2 ELSE (SELECT ISNULL(Deger, 2) FROM dbo.TimerYellow) END
DECLARE @timerProduct INT = CASE WHEN OBJECT_ID('dbo.TimerProduct', 'U') IS NULL 
    THEN 2 ELSE (SELECT ISNULL(Deger, 2) FROM dbo.TimerProduct) END

UPDATE bel SET ObjectState = 2201, Status = 0,
	Description = 'TF No Sync: ' + CAST(isnull(il.ProductImageId, '') AS VARCHAR(10))
FROM BarkodTF..BilginesExportLog bel
INNER JOIN dbo.Products p ON p.DogalNo = bel.ID
INNER JOIN dbo.ImageIcon ii WITH (HOLDLOCK) ON ii.BarkodNo = p.IcerikTarifiKisaTr
LEFT JOIN BarkodTF..ImageLog il ON il.IMGName COLLATE SQL_Latin1_General_CP1254_CI_AS = 
	CONVERT(VARCHAR(64),HASHBYTES('MD5',ii.SagSistem_Rusya + '_D'),2)+'_30.jpg'
WHERE ii.Status IN (1, 2, 4) AND bel.Status = 1 
AND DATEDIFF(second, ISNULL(bel.ReceiptTime, '2000-01-01'), GETDATE()) > 30 
AND DATEDIFF(second, bel.InsertTime, GETDATE()) < @timerYellow 
AND CONVERT(NVARCHAR(MAX),bel.LastSqlError) != ii.SagSistem_Rusya

UPDATE bel SET ObjectState = 2201, Status = 0,
	PacketReceived = PacketReceived - 1,
	Description = 'Barkod TF no image: ' + CAST(isnull(il.ProductImageId, '') AS VARCHAR(10))
FROM BarkodTF..BilginesExportLog bel
INNER JOIN dbo.Products p ON p.DogalNo = bel.ID
INNER JOIN dbo.ImageIcon ii WITH (HOLDLOCK) ON ii.BarkodNo = p.IcerikTarifiKisaTr
LEFT JOIN BarkodTF..ImageLog il ON il.IMGName COLLATE SQL_Latin1_General_CP1254_CI_AS = 
	CONVERT(VARCHAR(64),HASHBYTES('MD5',ii.SagSistem_Rusya + '_D'),2)+'_30.jpg'
WHERE ii.Status IN (1, 2, 4) AND bel.Status = 0 AND bel.ObjectState IN (2, 60, 2200, 520, 1554) 
AND DATEDIFF(second, ISNULL(bel.ToSendTime, '2000-01-01'), GETDATE()) > @timerProduct 
AND CONVERT(NVARCHAR(MAX),bel.LastSqlError) != ii.SagSistem_Rusya;

UPDATE p SET p.ImageStatus = 2
FROM dbo.Products p
INNER JOIN dbo.ImageIcon ii WITH (HOLDLOCK) ON ii.BarkodNo = p.IcerikTarifiKisaTr
WHERE ii.Status IN (1, 2, 4) AND p.ImageStatus = 0

UPDATE p SET p.Resim_Kucuk = ii.SagSistem_Rusya, p.ImageStatus = 1, p.LastUpdateTime = GETDATE()
FROM dbo.Products p
INNER JOIN dbo.ImageIcon ii ON ii.BarkodNo = p.IcerikTarifiKisaTr
WHERE ii.Status IN (1, 2, 4) AND p.ImageStatus = 2";


            await _context.Database.ExecuteSqlRawAsync(sqlCommand);
        }
    }
}
