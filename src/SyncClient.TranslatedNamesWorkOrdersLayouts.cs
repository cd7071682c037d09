/*
 * Copies translated names onto local lookup rows, pulls work orders (with details, actions and
 * movements) and layouts from the server, finds a store's distribution cluster, and pushes unsent
 * application logs and attachments back. Each incoming sync builds a cut-off from the newest local
 * timestamp, or 1900-01-01 when there is none. It then fetches the changed rows with GetBigDtos
 * and writes them with UpsertDtos. Each outgoing sync posts one entity at a time and sets its
 * TransferTime only on a success response, so failed rows stay null and are picked up again next
 * run. All methods share _context, and the outgoing ones also use client, _mapper and
 * _jsonOptions.
 */
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using AutoMapper;
using Entities;
using Dtos;
using Entities.Entities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.InteropServices;

namespace SyncClient;

public partial class SyncClient
{
    /// <summary>
    /// Picks the entity type from translation.Category, finds the row by primary key parsed from
    /// translation.Key, and overwrites its display text. An unknown category or a key with no
    /// matching row changes nothing, but the save below still runs. A non-numeric key makes
    /// Convert.ToInt32 throw FormatException, and nothing here catches it, so the caller sees it.
    /// </summary>
    public void UpdateObjectName(Translation translation)
    {
        switch (translation.Category)
        {
            case "CauseGroups":
                var CauseGroup = _context.Find<Entities.Entities.CauseGroup>(Convert.ToInt32(translation.Key));
                if (CauseGroup != null) CauseGroup.Name = translation.Name;
                break;
            case "Causes":
                var Cause = _context.Find<Entities.Entities.Cause>(Convert.ToInt32(translation.Key));
                if (Cause != null) Cause.Name = translation.Name;
                break;
            case "ClusterCategories":
                var ClusterCategory = _context.Find<Entities.Entities.ClusterCategory>(Convert.ToInt32(translation.Key));
                if (ClusterCategory != null) ClusterCategory.Name = translation.Name;
                break;
            case "DiscountCauses":
                var DiscountCause = _context.Find<Entities.Entities.DiscountCause>(Convert.ToInt32(translation.Key));
                if (DiscountCause != null) DiscountCause.Name = translation.Name;
                break;
            case "Features":
                var Feature = _context.Find<Entities.Entities.Feature>(Convert.ToInt32(translation.Key));
                if (Feature != null) Feature.Name = translation.Name;
                break;
            case "FeatureValues":
                var FeatureValue = _context.Find<Entities.Entities.FeatureValue>(Convert.ToInt32(translation.Key));
                // FeatureValues keep their text in Value, not Name, so this case writes Value.
                if (FeatureValue != null) FeatureValue.Value = translation.Name;
                break;
            case "FidelityCardTypes":
                // This type is keyed by Guid, so the key is parsed with new Guid, which throws on
                // a string that is not a valid Guid.
                var FidelityCardType = _context.Find<Entities.Entities.FidelityCardType>(new Guid(translation.Key));
                if (FidelityCardType != null) FidelityCardType.Name = translation.Name;
                break;
            case "FidelityRedemptionTypes":
                var FidelityRedemptionType = _context.Find<Entities.Entities.FidelityRedemptionType>(Convert.ToInt32(translation.Key));
                if (FidelityRedemptionType != null) FidelityRedemptionType.Name = translation.Name;
                break;
            case "GoodsAppearances":
                var GoodsAppearance = _context.Find<Entities.Entities.GoodsAppearance>(Convert.ToInt32(translation.Key));
                if (GoodsAppearance != null) GoodsAppearance.Name = translation.Name;
                break;
            case "ItemTemplates":
                var ItemTemplate = _context.Find<Entities.Entities.ItemTemplate>(Convert.ToInt32(translation.Key));
                if (ItemTemplate != null) ItemTemplate.Name = translation.Name;
                break;
            case "Materials":
                var Material = _context.Find<Entities.Entities.Material>(Convert.ToInt32(translation.Key));
                if (Material != null) Material.Name = translation.Name;
                break;
            case "PaymentTypes":
                var PaymentType = _context.Find<Entities.Entities.PaymentType>(Convert.ToInt32(translation.Key));
                if (PaymentType != null) PaymentType.Name = translation.Name;
                break;
            case "PosPaymentTypes":
                var PosPaymentType = _context.Find<Entities.Entities.PosPaymentType>(Convert.ToInt32(translation.Key));
                if (PosPaymentType != null) PosPaymentType.Name = translation.Name;
                break;
            case "ProductAttributes0":
                var ProductAttributes0 = _context.Find<Entities.Entities.ProductAttributes0>(Convert.ToInt32(translation.Key));
                if (ProductAttributes0 != null) ProductAttributes0.Name = translation.Name;
                break;
            case "ProductAttributes1":
                var ProductAttributes1 = _context.Find<Entities.Entities.ProductAttributes1>(Convert.ToInt32(translation.Key));
                if (ProductAttributes1 != null) ProductAttributes1.Name = translation.Name;
                break;
            case "ProductAttributes2":
                var ProductAttributes2 = _context.Find<Entities.Entities.ProductAttributes2>(Convert.ToInt32(translation.Key));
                if (ProductAttributes2 != null) ProductAttributes2.Name = translation.Name;
                break;
            case "ProductAttributes3":
                var ProductAttributes3 = _context.Find<Entities.Entities.ProductAttributes3>(Convert.ToInt32(translation.Key));
                if (ProductAttributes3 != null) ProductAttributes3.Name = translation.Name;
                break;
            case "ProductAttributes4":
                var ProductAttributes4 = _context.Find<Entities.Entities.ProductAttributes4>(Convert.ToInt32(translation.Key));
                if (ProductAttributes4 != null) ProductAttributes4.Name = translation.Name;
                break;
            case "ProductAttributes5":
                var ProductAttributes5 = _context.Find<Entities.Entities.ProductAttributes5>(Convert.ToInt32(translation.Key));
                if (ProductAttributes5 != null) ProductAttributes5.Name = translation.Name;
                break;
            case "ProductAttributes6":
                var ProductAttributes6 = _context.Find<Entities.Entities.ProductAttributes6>(Convert.ToInt32(translation.Key));
                if (ProductAttributes6 != null) ProductAttributes6.Name = translation.Name;
                break;
            case "ProductAttributes7":
                var ProductAttributes7 = _context.Find<Entities.Entities.ProductAttributes7>(Convert.ToInt32(translation.Key));
                if (ProductAttributes7 != null) ProductAttributes7.Name = translation.Name;
                break;
            case "ProductAttributes8":
                var ProductAttributes8 = _context.Find<Entities.Entities.ProductAttributes8>(Convert.ToInt32(translation.Key));
                if (ProductAttributes8 != null) ProductAttributes8.Name = translation.Name;
                break;
            case "ProductAttributes9":
                var ProductAttributes9 = _context.Find<Entities.Entities.ProductAttributes9>(Convert.ToInt32(translation.Key));
                if (ProductAttributes9 != null) ProductAttributes9.Name = translation.Name;
                break;
            case "ProductContainerTypes":
                var ProductContainerType = _context.Find<Entities.Entities.ProductContainerType>(Convert.ToInt32(translation.Key));
                if (ProductContainerType != null) ProductContainerType.Name = translation.Name;
                break;
            case "ProductFamilies":
                var ProductFamily = _context.Find<Entities.Entities.ProductFamily>(Convert.ToInt32(translation.Key));
                if (ProductFamily != null) ProductFamily.Name = translation.Name;
                break;
            case "ProductSubfamilies":
                var ProductSubfamily = _context.Find<Entities.Entities.ProductSubfamily>(Convert.ToInt32(translation.Key));
                if (ProductSubfamily != null) ProductSubfamily.Name = translation.Name;
                break;
            case "Products":
                // Products are looked up with the raw string key, with no conversion.
                var Product = _context.Find<Entities.Entities.Product>(translation.Key);
                if (Product != null) Product.Name = translation.Name;
                break;
            case "PromotionTypes":
                var PromotionType = _context.Find<Entities.Entities.PromotionType>(Convert.ToInt32(translation.Key));
                if (PromotionType != null) PromotionType.Name = translation.Name;
                break;
            case "ReturnProductReasons":
                var ReturnProductReason = _context.Find<Entities.Entities.ReturnProductReason>(Convert.ToInt32(translation.Key));
                if (ReturnProductReason != null) ReturnProductReason.Name = translation.Name;
                break;
            case "Seasons":
                var Season = _context.Find<Entities.Entities.Season>(Convert.ToInt32(translation.Key));
                if (Season != null) Season.Name = translation.Name;
                break;
            case "VoucherGenerators":
                var VoucherGenerator = _context.Find<Entities.Entities.VoucherGenerator>(Convert.ToInt32(translation.Key));
                if (VoucherGenerator != null) VoucherGenerator.Name = translation.Name;
                break;
            default:
                break;
        }

        // Saves whatever _context is tracking, not only the change above, and runs even when no
        // case matched.
        _context.SaveChanges();
    }
    
    /// <summary>
    /// Pulls orders changed since the newest local ModifyTime, then writes them in this order:
    /// orders, order details, order actions, then order movements through their own cut-off. Any
    /// exception stops the remaining steps, and steps already written stay saved.
    /// </summary>
    private async Task SyncInWorkOrders()
    {
        try
        {
            var url = "Orders";
            // Max over a nullable column gives null on an empty table, and the next line turns
            // that into the 1900 default so the first run fetches everything.
            var LastUpdateTime = _context.Set<Entities.Entities.Order>().Max(x => x.ModifyTime);
            LastUpdateTime = LastUpdateTime ?? new DateTime(1900, 1, 1);
            // The "o" round-trip format keeps full precision, and escaping keeps its ':' and '+'
            // characters intact in the query string.
            url += "?lastUpdateTime=" + Uri.EscapeDataString(((DateTime)LastUpdateTime).ToString("o"));
            List<OrderDto> OrdersDtos= await GetBigDtos<OrderDto, Entities.Entities.Order>(url);
            // The children are flattened into their own lists here, before the loop below clears
            // them from the parents, so they are not lost.
            var orderDetailsDtos = OrdersDtos.SelectMany(x => x.OrderDetails).ToList();
            var orderActionsDtos = OrdersDtos.SelectMany(x => x.OrderActions).ToList();
            // remove children to speed up transfer
            foreach (var orderDto in OrdersDtos)
            {
                orderDto.OrderDetails = null;
                orderDto.OrderActions = null;
            }
            // Orders are upserted first, before their details and actions, which are written as
            // separate tables from the flattened lists.
            await UpsertDtos<OrderDto, Entities.Entities.Order>("Orders",
                dto => new object[] { dto.OrderId }, 
                false,
                OrdersDtos);
            
            await UpsertDtos<OrderDetailDto, OrderDetail>("OrderDetails",
                dto => new object[] { dto.OrderDetailId }, 
                false,
                orderDetailsDtos);
            
            await UpsertDtos<OrderActionDto, OrderAction>("OrderActions",
                dto => new object[] { dto.OrderActionId }, 
                false,
                orderActionsDtos);
            
            // Movements are not part of the order payload. They go through SyncInBigModifyTime
            // with their own key selector and ModifyTime selector, and are not filtered by the
            // order cut-off above.
            await SyncInBigModifyTime<MovementDto, Movement>(
                "Movements/OrderMovements",
                dto => new object[] { dto.MovementId }, 
                x => x.ModifyTime,
                useIdentityInsert: false);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the caller cannot tell whether the sync
            // failed.
            _logger.LogError($"Error with exception: {ex}");
        }
    }

    /// <summary>
    /// Downloads layouts and store layouts changed since the newest local Layout.LastUpdateTime,
    /// then upserts layouts before store layouts.
    /// </summary>
    public async Task SyncLayouts()
    {
        // Holds the table currently being handled so the error log can name it. If the Max query
        // fails, it is still empty.
        string tableName = "";
        try
        {
            // One cut-off from Layouts is read before anything is written and then reused for
            // StoreLayouts. Both are fetched before either is saved, so a failed fetch leaves the
            // cut-off where it was and the next run asks for both again.
            var lastUpdateTimeVar = _context.Layouts.Max(x => x.LastUpdateTime);
            lastUpdateTimeVar = lastUpdateTimeVar ?? new DateTime(1900, 1, 1);
            // The escaped cut-off is computed once and used in both requests below.
            var lastUpdateTimeUri = Uri.EscapeDataString(((DateTime)lastUpdateTimeVar).ToString("o"));
            tableName = "Layouts";
            _logger.LogInformation("Getting " + tableName);
            List<LayoutDto> layoutDtos = await GetBigDtos<LayoutDto, Layout>(
                tableName + "?lastUpdateTime=" + lastUpdateTimeUri);
            CheckDtos(layoutDtos, tableName);
            tableName = "StoreLayouts";
            _logger.LogInformation("Getting " + tableName);
            List<StoreLayoutDto> storeLayoutDtos = await GetBigDtos<StoreLayoutDto, StoreLayout>(
                tableName + "?lastUpdateTime=" + lastUpdateTimeUri);
            CheckDtos(storeLayoutDtos, tableName);
            await UpsertDtos<LayoutDto, Layout>("Layouts",
                dto => new object[] { dto.LayoutId }, 
                true,
                layoutDtos);
            // tableName still holds "StoreLayouts" here, so it serves as the upsert table name.
            await UpsertDtos<StoreLayoutDto, StoreLayout>(tableName,
                dto => new object[] { dto.StoreLayoutId },
                true, 
                storeLayoutDtos);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading " + tableName, ex);
        }
    }
    
    
    /// <summary>
    /// Returns the id of a store cluster that contains the given store and whose category code is
    /// "DST". Without an OrderBy, the pick among several matches is not defined. When none match,
    /// FirstOrDefault on the int column yields 0, not null, even though the return type is
    /// nullable.
    /// </summary>
    public int? GetDistributionStoreClusterId(int? storeId)
    {
        return (from sc in _context.StoreClusters
                join sdc in _context.StoreClusterDetails on sc.StoreClusterId equals sdc.StoreClusterId
                join cc in _context.ClusterCategories on sc.ClusterCategoryId equals  cc.ClusterCategoryId
                where cc.Code == "DST" && sdc.StoreId == storeId
                select sc.StoreClusterId).FirstOrDefault();
    }

    /// <summary>
    /// Sends this store's untransferred application logs one by one. A log is stamped with
    /// TransferTime only when the server answers with a success status. A failed post leaves it
    /// null, so it is sent again on the next run.
    /// </summary>
    private async Task SyncOutApplicationLogHQR()
    {
        _logger.LogInformation("Starting SyncOutApplicationLogHQR");
        // Filters by the storeId field, so logs belonging to other stores are never sent from
        // here.
        var entities = await _context.ApplicationLogs.Where(x => x.StoreId == storeId && x.TransferTime == null).ToListAsync();
        _logger.LogInformation("Found {ApplicationLogCount} application log entries", entities.Count);
        foreach (var entity in entities)
        {
            try
            {
                var dto = _mapper.Map<ApplicationLogDto>(entity);
                var response = await client.PostAsJsonAsync($"ApplicationLog", dto, _jsonOptions);
                if (!response.IsSuccessStatusCode)
                {
                    // On a non-success status, the response body is logged with the id so the
                    // server's reason can be seen.
                    _logger.LogError("Failed to sync ApplicationLog with ID {ApplicationLogId}: {Response}", dto.ApplicationLogId, await response.Content.ReadAsStringAsync());
                }
                else
                {
                    entity.TransferTime = DateTime.UtcNow;
                }
            }
            catch (Exception e)
            {
                // The catch is per entry, so one failed post does not stop the others.
                _logger.LogError(e, "Failed to sync ApplicationLog with ID {ApplicationLogId}", entity.ApplicationLogId);
            }
        }
        // Stamps are saved only once, after the loop. If the process stops mid-loop, entries
        // already posted keep a null TransferTime and are posted again. An exception from this
        // save is not caught.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Ended SyncOutApplicationLogHQR");
    }
    
    /// <summary>
    /// Sends every attachment with a null TransferTime, with no store filter. Each one is stamped
    /// on success and saved straight away.
    /// </summary>
    private async Task SyncOutAttachments()
    {
        _logger.LogInformation("Starting SyncOutStoreOrders");

        var entities = await _context.Attachments.Where(x => x.TransferTime == null).ToListAsync();
        _logger.LogInformation($"Found {entities.Count} attachments to sync");
        foreach (var entity in entities)
        {
            try
            {              
                var dto = _mapper.Map<AttachmentDto>(entity);
                // This serialization is used only for the debug log. PostAsJsonAsync serializes
                // the dto again with the same options.
                var jsonData = JsonSerializer.Serialize(dto, _jsonOptions);
                _logger.LogDebug(jsonData);
                var response = await client.PostAsJsonAsync($"Attachments", dto, _jsonOptions);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"Attachment with id:{dto.AttachmentId} synced out successfully");
                    entity.TransferTime = DateTime.UtcNow;
                }
                else
                {
                    // On failure, the body is read with blocking .Result and logged, and
                    // TransferTime stays null so the attachment is retried next run.
                    _logger.LogError(response.Content.ReadAsStringAsync().Result);
                }
                // Saving inside the loop keeps each successful stamp even if a later attachment
                // throws. It also runs after failures, when nothing changed.
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Exception syncing Attachment with id:{entity.AttachmentId}: {ex}");
            }
        }
        // Final save after the loop. Every change was already saved in the loop unless that save
        // threw for an entry.
        await _context.SaveChangesAsync();
    }
}
