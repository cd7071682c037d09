/*
 * Downloads promotion-store links, purchase orders, store orders and translations from the central
 * API through `client` and upserts them into the local EF Core `_context`, using `_mapper` to copy
 * DTO values onto tracked entities. For purchase orders, the code fetches every order changed
 * since the newest local `ModifyTime`, optionally remaps multimarca ids, and flattens the order
 * graph into deduplicated buyer plans, products and styles. It then strips the nested collections
 * and ids and upserts each level from its flat list inside one transaction. Each public or
 * top-level sync method catches and logs its own exceptions, so one failed table does not stop the
 * caller from syncing the next.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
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
        /// Upserts the promotion-to-store links for this store and cash register, matching existing
        /// rows by the pair PromotionId plus StoreId. All rows are written in a single
        /// SaveChangesAsync.
        /// </summary>
        public async Task SyncInPromotionStores()
        {
            try
            {
                _logger.LogInformation("Getting PromotionStores");

                var promotionStoreDtos = await client.GetFromJsonAsync<List<PromotionStoreDto>>($"PromotionStores?storeId={storeId}&cashregisterId={cashRegister}");
                CheckDtos(promotionStoreDtos, "PromotionStores");

                foreach (var dto in promotionStoreDtos)
                {
                    // The lookup queries the database once per DTO. It does not look in rows added
                    // earlier in this loop, because FirstOrDefaultAsync runs against the store,
                    // not the local tracker.
                    var promotionStore = await _context.Set<PromotionStore>().FirstOrDefaultAsync(od => od.PromotionId == dto.PromotionId && od.StoreId == dto.StoreId);
                    bool isNew = false;
                    if (promotionStore == null)
                    {
                        promotionStore = new PromotionStore();
                        isNew = true;
                    }

                    // Mapping onto an already tracked entity lets change tracking mark it Modified
                    // only when some value actually differs. An unchanged existing row therefore
                    // counts toward neither total below.
                    _mapper.Map(dto, promotionStore);

                    if (isNew) _context.Set<PromotionStore>().Add(promotionStore);
                }
                // Both counts must be taken before saving, because after SaveChangesAsync every
                // saved entry goes back to Unchanged and would count as zero.
                int addedCount = _context.ChangeTracker.Entries<PromotionStore>().Count(e => e.State == EntityState.Added);

                int updatedCount = _context.ChangeTracker.Entries<PromotionStore>().Count(e => e.State == EntityState.Modified);

                await _context.SaveChangesAsync();
                _logger.LogInformation("Saved changes for {Url}: {AddedCount} added, {UpdatedCount} updated", "PromotionStores", addedCount, updatedCount);
            }
            catch (Exception ex)
            {
                // On failure nothing is rethrown. If the error came before SaveChangesAsync, no
                // PromotionStore row from this run reaches the database.
                _logger.LogError(ex, "Error downloading PromotionStores");
            }
        }

        /// <summary>
        /// The till's promotions are the PromotionStores rows of this store, each naming its
        /// promotion by PromotionId.
        /// </summary>
        public async Task SyncInPromotionsPOS()
        {
            await SyncInPromotionStores();
        }

        /// <summary>
        /// Promotion rows carry no product or style ids, so a multimarca store takes them as a
        /// standard store does.
        /// </summary>
        public async Task SyncInPromotionsPOSMultimarca()
        {
            await SyncInPromotionStores();
        }

        /// <summary>
        /// Incremental purchase-order sync. The watermark is the newest local ModifyTime, and
        /// isMultimarca selects whether central product and style ids are first translated to local
        /// ones.
        /// </summary>
        private async Task SyncInPurchaseOrders(bool isMultimarca = false)
        {
            try
            {
                // The cast to nullable makes MaxAsync return null on an empty table instead of
                // throwing. The 1900-01-01 fallback then asks central for every order.
                var lastUpdateTime = await _context.PurchaseOrders
                    .MaxAsync(x => (DateTime?)x.ModifyTime) ?? new DateTime(1900, 1, 1);
                // The round-trip "o" format keeps full precision and offset, and escaping keeps
                // its colons and plus sign intact in the query string.
                var url = $"PurchaseOrders?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";

                _logger.LogInformation("Getting {TableName}", "PurchaseOrders");

                var purchaseOrderDtos = await GetBigDtos<PurchaseOrderDto, PurchaseOrder>(url);
                CheckDtos(purchaseOrderDtos, "PurchaseOrders");
                if (purchaseOrderDtos.Count == 0)
                {
                    _logger.LogInformation("No PurchaseOrders to sync.");
                    return;
                }

                // Multimarca mapping can drop whole orders, so the list is checked for emptiness a
                // second time below.
                var purchaseOrdersToSync = isMultimarca
                    ? await MapMultimarcaPurchaseOrders(purchaseOrderDtos)
                    : purchaseOrderDtos;
                if (purchaseOrdersToSync.Count == 0)
                {
                    _logger.LogInformation("No PurchaseOrders to sync after multimarca mapping checks.");
                    return;
                }

                // Several orders can point at the same buyer plan, so plans are grouped by
                // BuyerPlanId and the first copy is kept. For example, two orders both carrying
                // plan 7 yield one plan DTO.
                var buyerPlanDtos = purchaseOrdersToSync
                    .Where(x => x.BuyerPlan != null)
                    .Select(x => x.BuyerPlan)
                    .GroupBy(x => x.BuyerPlanId)
                    .Select(x => x.First())
                    .ToList();
                // Null product collections count as empty. Products are deduplicated by guid, so
                // one product row is upserted once even if it appears under several orders.
                var purchaseOrderProducts = purchaseOrdersToSync
                    .SelectMany(x => x.PurchaseOrderProducts ?? new List<PurchaseOrderProductDto>())
                    .GroupBy(x => x.PurchaseOrderProductGuid)
                    .Select(x => x.First())
                    .ToList();
                // Styles are taken from the already deduplicated products and then deduplicated
                // again by their own guid.
                var purchaseOrderStyles = purchaseOrderProducts
                    .SelectMany(x => x.PurchaseOrderStyles ?? new List<PurchaseOrderStyleDto>())
                    .GroupBy(x => x.PurchaseOrderStyleGuid)
                    .Select(x => x.First())
                    .ToList();

                // This must run after the three flattening queries above, because it nulls the
                // nested collections those queries read. It must also run before the upsert, so
                // that mapping does not carry the nested graphs along.
                PreparePurchaseOrderGraphForUpsert(purchaseOrdersToSync, buyerPlanDtos, purchaseOrderProducts, purchaseOrderStyles);
                await UpsertPurchaseOrderGraph(purchaseOrdersToSync, buyerPlanDtos, purchaseOrderProducts, purchaseOrderStyles);

                _logger.LogInformation(
                    "Finished syncing PurchaseOrders. Orders: {OrderCount}, Products: {ProductCount}, Styles: {StyleCount}",
                    purchaseOrdersToSync.Count,
                    purchaseOrderProducts.Count,
                    purchaseOrderStyles.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while syncing PurchaseOrders");
            }
        }

        /// <summary>
        /// Writes the flattened graph in one transaction. Buyer plans go in a first save with their
        /// central ids kept, and orders, products and styles go in a second save. Any failure rolls
        /// everything back and rethrows to the caller.
        /// </summary>
        private async Task UpsertPurchaseOrderGraph(
           List<PurchaseOrderDto> purchaseOrderDtos,
           List<BuyerPlanDto> buyerPlanDtos,
           List<PurchaseOrderProductDto> purchaseOrderProductDtos,
           List<PurchaseOrderStyleDto> purchaseOrderStyleDtos)
        {
            // Records whether IDENTITY_INSERT is currently on, so the catch block knows whether it
            // has to switch it off.
            bool buyerPlanIdentityInsertEnabled = false;
            await using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // BuyerPlan usa su Id principal desde la central, por eso se inserta con identity explícita.
                if (buyerPlanDtos.Count > 0)
                {
                    // SQL Server lets explicit values go into an identity column only while
                    // IDENTITY_INSERT is on for that table. The save that writes buyer plans
                    // therefore has to happen between ON and OFF.
                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.BuyerPlans ON");
                    buyerPlanIdentityInsertEnabled = true;

                    var buyerPlanCounts = await TrackPurchaseOrderGraphDtos<BuyerPlanDto, BuyerPlan>(
                        buyerPlanDtos,
                        dto => new object[] { dto.BuyerPlanId });

                    await _context.SaveChangesAsync();

                    await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.BuyerPlans OFF");
                    buyerPlanIdentityInsertEnabled = false;

                    // Detaches the saved buyer plans so that the next save covers only orders,
                    // products and styles. The next FindAsync calls also start from an empty
                    // tracker.
                    _context.ChangeTracker.Clear();
                    _logger.LogInformation(
                        "Saved changes for BuyerPlans: {AddedCount} added, {UpdatedCount} updated",
                        buyerPlanCounts.Added,
                        buyerPlanCounts.Updated);
                }

                // FindAsync matches on the entity's primary key, so each guid passed here has to
                // be that entity's key.
                var purchaseOrderCounts = await TrackPurchaseOrderGraphDtos<PurchaseOrderDto, PurchaseOrder>(
                    purchaseOrderDtos,
                    dto => new object[] { dto.PurchaseOrderGuid });
                var productCounts = await TrackPurchaseOrderGraphDtos<PurchaseOrderProductDto, PurchaseOrderProduct>(
                    purchaseOrderProductDtos,
                    dto => new object[] { dto.PurchaseOrderProductGuid });
                var styleCounts = await TrackPurchaseOrderGraphDtos<PurchaseOrderStyleDto, PurchaseOrderStyle>(
                    purchaseOrderStyleDtos,
                    dto => new object[] { dto.PurchaseOrderStyleGuid });

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                _logger.LogInformation(
                    "Saved changes for PurchaseOrders: {OrderAdded} added, {OrderUpdated} updated; PurchaseOrderProducts: {ProductAdded} added, {ProductUpdated} updated; PurchaseOrderStyles: {StyleAdded} added, {StyleUpdated} updated",
                    purchaseOrderCounts.Added,
                    purchaseOrderCounts.Updated,
                    productCounts.Added,
                    productCounts.Updated,
                    styleCounts.Added,
                    styleCounts.Updated);
            }
            catch
            {
                if (buyerPlanIdentityInsertEnabled)
                {
                    try
                    {
                        await _context.Database.ExecuteSqlRawAsync("SET IDENTITY_INSERT dbo.BuyerPlans OFF");
                    }
                    catch
                    {
                        // Durante rollback priorizamos propagar la excepción original.
                    }
                }

                // The rollback undoes the buyer-plan save as well, because it ran inside the same
                // transaction. `throw;` keeps the original exception and stack trace.
                await transaction.RollbackAsync();
                throw;
            }
            finally
            {
                // Runs on success and on failure, so no saved or half-mapped entity stays tracked
                // on the shared context for later syncs.
                _context.ChangeTracker.Clear();
            }
        }

        /// <summary>
        /// Finds or creates one entity per DTO, maps the DTO onto it and counts the outcomes.
        /// "Updated" counts every entity that was found, even if mapping changed none of its
        /// values.
        /// </summary>
        private async Task<(int Added, int Updated)> TrackPurchaseOrderGraphDtos<TDto, TEntity>(
            List<TDto> dtos,
            Func<TDto, object[]> keySelector)
            where TEntity : class
        {
            int addedCount = 0;
            int updatedCount = 0;

            foreach (var dto in dtos)
            {
                // FindAsync looks in tracked entities before it queries the database. A key
                // repeated in the list therefore maps onto the same instance instead of adding a
                // second row.
                var entity = await _context.Set<TEntity>().FindAsync(keySelector(dto));
                if (entity == null)
                {
                    // Requires TEntity to have a public parameterless constructor. The entity is
                    // added before it is mapped, and it stays in the Added state, so the mapped
                    // values are inserted on save.
                    entity = Activator.CreateInstance<TEntity>();
                    _context.Set<TEntity>().Add(entity);
                    addedCount++;
                }
                else
                {
                    updatedCount++;
                }

                _mapper.Map(dto, entity);
            }

            return (addedCount, updatedCount);
        }

        /// <summary>
        /// Returns only the orders whose products and styles all have local equivalents, and
        /// rewrites their ids in place. Orders that are left out stay unchanged.
        /// </summary>
        private async Task<List<PurchaseOrderDto>> MapMultimarcaPurchaseOrders(List<PurchaseOrderDto> purchaseOrderDtos)
        {
            // Si es multimarca, los IDs que vienen de central no sirven en tienda: hay que resolverlos por código/nombre
            // antes de persistir. Si falta alguna equivalencia, se omite toda la orden para no dejar datos incompletos.
            var remoteProductIds = purchaseOrderDtos
                .SelectMany(x => x.PurchaseOrderProducts ?? new List<PurchaseOrderProductDto>())
                .Where(x => !string.IsNullOrWhiteSpace(x.ProductId))
                .Select(x => x.ProductId)
                .Distinct()
                .ToList();
            var remoteStyleIds = purchaseOrderDtos
                .SelectMany(x => x.PurchaseOrderProducts ?? new List<PurchaseOrderProductDto>())
                .SelectMany(x => x.PurchaseOrderStyles ?? new List<PurchaseOrderStyleDto>())
                .Select(x => x.StyleId)
                .Distinct()
                .ToList();

            // Each remote-to-local lookup is made at most once, for all distinct ids at the same
            // time. The call is skipped completely when there is nothing to resolve.
            var productMap = remoteProductIds.Count == 0
                ? new Dictionary<string, string>()
                : await GetProductIdMapAsync(remoteProductIds);
            var styleMap = remoteStyleIds.Count == 0
                ? new Dictionary<string, string>()
                : await GetStyleIDMapAsync(remoteStyleIds);

            var validPurchaseOrders = new List<PurchaseOrderDto>();

            foreach (var purchaseOrderDto in purchaseOrderDtos)
            {
                var missingProductIds = new HashSet<string>();
                var missingStyleIds = new HashSet<int>();
                var purchaseOrderProducts = purchaseOrderDto.PurchaseOrderProducts ?? new List<PurchaseOrderProductDto>();

                foreach (var productDto in purchaseOrderProducts)
                {
                    // A blank ProductId also counts as missing. It appears in the warning as
                    // "<empty>".
                    if (string.IsNullOrWhiteSpace(productDto.ProductId) || !productMap.ContainsKey(productDto.ProductId))
                    {
                        missingProductIds.Add(productDto.ProductId ?? "<empty>");
                    }

                    foreach (var styleDto in productDto.PurchaseOrderStyles ?? new List<PurchaseOrderStyleDto>())
                    {
                        // A style counts as missing when it has no map entry, or when its mapped
                        // value is not an integer, because StyleId on the DTO is an int.
                        if (!styleMap.TryGetValue(styleDto.StyleId.ToString(), out var mappedStyleId) || !int.TryParse(mappedStyleId, out _))
                        {
                            missingStyleIds.Add(styleDto.StyleId);
                        }
                    }
                }

                if (missingProductIds.Count > 0 || missingStyleIds.Count > 0)
                {
                    _logger.LogWarning(
                        "Skipping PurchaseOrder {PurchaseOrderGuid} because multimarca mappings are missing. Products: {ProductIds}. Styles: {StyleIds}",
                        purchaseOrderDto.PurchaseOrderGuid,
                        string.Join(", ", missingProductIds),
                        string.Join(", ", missingStyleIds));
                    // One unresolved product or style drops the whole order, including its
                    // resolvable lines.
                    continue;
                }

                // The rewrite runs only after the whole order has passed the checks, so no order
                // is left half translated.
                foreach (var productDto in purchaseOrderProducts)
                {
                    if (!string.IsNullOrWhiteSpace(productDto.ProductId))
                    {
                        productDto.ProductId = productMap[productDto.ProductId];
                    }

                    foreach (var styleDto in productDto.PurchaseOrderStyles ?? new List<PurchaseOrderStyleDto>())
                    {
                        var localStyleId = styleMap[styleDto.StyleId.ToString()];
                        // int.Parse cannot fail here, because the TryParse check above already
                        // rejected any non-numeric mapped value for this order.
                        styleDto.StyleId = int.Parse(localStyleId);
                    }
                }

                validPurchaseOrders.Add(purchaseOrderDto);
            }

            return validPurchaseOrders;
        }

        /// <summary>
        /// Cuts the DTO graph into flat rows before mapping. It nulls the nested collections and
        /// parent links, and it sets numeric ids to 0 and foreign keys to null. Each level is then
        /// upserted only from its own list and matched by guid.
        /// </summary>
        private static void PreparePurchaseOrderGraphForUpsert(
            List<PurchaseOrderDto> purchaseOrderDtos,
            List<BuyerPlanDto> buyerPlanDtos,
            List<PurchaseOrderProductDto> purchaseOrderProductDtos,
            List<PurchaseOrderStyleDto> purchaseOrderStyleDtos)
        {
            foreach (var buyerPlanDto in buyerPlanDtos)
            {
                // Seguimos la misma estrategia del resto del proyecto: solo se sincroniza la fila principal.
                buyerPlanDto.BuyerPlanProducts = null;
                buyerPlanDto.BuyerPlanStores = null;
                buyerPlanDto.PurchaseOrders = null;
            }

            foreach (var purchaseOrderDto in purchaseOrderDtos)
            {
                purchaseOrderDto.PurchaseOrderId = 0;
                purchaseOrderDto.BuyerPlan = null;
                purchaseOrderDto.PurchaseOrderProducts = null;
            }

            foreach (var purchaseOrderProductDto in purchaseOrderProductDtos)
            {
                purchaseOrderProductDto.PurchaseOrderProductId = 0;
                purchaseOrderProductDto.PurchaseOrderId = null;
                purchaseOrderProductDto.PurchaseOrderStyles = null;
            }

            foreach (var purchaseOrderStyleDto in purchaseOrderStyleDtos)
            {
                purchaseOrderStyleDto.PurchaseOrderStyleId = 0;
                purchaseOrderStyleDto.PurchaseOrderProductId = null;
                purchaseOrderStyleDto.EntranceGoodsOrderDetails = null;
                purchaseOrderStyleDto.Movements = null;
            }
        }

        /// <summary>
        /// Incremental store-order sync. The watermark is the newest local ReceivedTime, with
        /// 1900-01-01 used when that is null.
        /// </summary>
        private async Task SyncInStoreOrders()
        {
            try
            {

                var url = $"StoreOrders";

                // This Max is synchronous and blocks the thread while it runs. Because the
                // selector is nullable, an empty table yields null instead of throwing.
                var lastUpdateTime = _context.StoreOrders.Max(x => x.ReceivedTime) ?? new DateTime(1900, 1, 1);
                url += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";

                var dtos = await GetBigDtos<StoreOrderDto, StoreOrder>(url);
                await UpsertDtos<StoreOrderDto, StoreOrder>(
                    "StoreOrders",
                    dto => new object[] { dto.StoreOrderId },
                    false,
                    dtos);
            }
            catch (Exception ex)
            {
                // Only the exception text is logged here. The failure is not passed on to the
                // caller.
                _logger.LogError($"Error with exception: {ex}");
            }
        }
        /// <summary>
        /// Syncs the Translations table, then passes every local translation to UpdateObjectName.
        /// </summary>
        public async Task SyncInTranslations()
        {
            try
            {
                await SyncIn<TranslationDto, Translation>(
                    "Translations",
                    dto => new object[] { dto.TranslationId },
                    true);

                // Update native name objects with latest data collected from Translations
                var translations = _context.Translations.ToList();
                foreach (var translation in translations)
                {
                    UpdateObjectName(translation);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
                // The application-log write has its own try block, so a failure while logging does
                // not escape the outer catch.
                try
                {
                    await WriteApplicationLogAsync("SyncInByExternalId", "Translations", "Error during SyncIn for Translations: " + GetExceptionMessage(ex), false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for Translations");
                }
            }
        }
    }
}
