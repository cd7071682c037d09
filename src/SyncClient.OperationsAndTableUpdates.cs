/*
 * Builds the catalogue of named sync operations that can be run on demand, and decides which small
 * tables need downloading. Each catalogue entry wraps a SyncClient method in a delegate and tags
 * it with the store modes it applies to. Many entries go through RunWithTableUpdates, so the
 * server's table-update list is fetched before the real work starts. GetTableUpdates rebuilds the
 * shared updatedTableNames dictionary from a comparison of server and local timestamps. It also
 * inserts local TableUpdate rows for tables it has not seen before. SyncUpdatedTable then checks
 * one table through IsTableUpdated, downloads it with SyncIn, and calls MarkTableAsUpdated only
 * when the download succeeds.
 */
using AutoMapper;
using Entities;
using Entities.Entities;
using Dtos;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using NLog.Extensions.Logging;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory.Database;
using NLog.Config;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Returns a fresh list on every call, so callers can change their copy without affecting
        /// later calls. Entries whose target method reads table-update state are wrapped in
        /// RunWithTableUpdates. Entries that call methods directly, such as SyncProducts, get no
        /// metadata refresh from here. SyncInStores wraps itself internally.
        /// </summary>
        internal static IReadOnlyList<SyncOperationDescriptor> GetExplicitSyncOperations()
        {
            // Entries without a compatibility argument default to AllStores. Most paired
            // Multimarca entries use MultimarcaStoreOnly while their standard counterparts use
            // StandardStoreOnly. SyncInPurchaseOrdersMultimarca reuses SyncInPurchaseOrders with
            // its flag set to true rather than calling a separate method.
            return new List<SyncOperationDescriptor>
            {
                ExplicitOperation("GetTableUpdates", "Load table update metadata.", syncClient => syncClient.GetTableUpdates()),
                ExplicitOperation("SyncSmallTables1", "Run the first small table sync group.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncSmallTables1)),
                ExplicitOperation("SyncSmallTables2", "Run the second small table sync group.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncSmallTables2)),
                ExplicitOperation("SyncSmallTables3", "Run the third small table sync group.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncSmallTables3)),
                ExplicitOperation("SyncPostLayoutSmallTables", "Run post-layout small table synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncPostLayoutSmallTables)),
                ExplicitOperation("SyncLayouts", "Run layout synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncLayouts)),
                ExplicitOperation("SyncInStores", "Run Stores table synchronization.", syncClient => syncClient.SyncInStores()),
                ExplicitOperation("SyncProducts", "Run product synchronization.", syncClient => syncClient.SyncProducts(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncProductsForMultimarcaStore", "Run multimarca product synchronization.", syncClient => syncClient.SyncProductsForMultimarcaStore(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncPriceLists", "Run price list synchronization.", syncClient => syncClient.SyncPriceLists(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInPriceLists", "Run inbound price list synchronization.", syncClient => syncClient.SyncInPriceLists(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInB2BPriceListsDto", "Run inbound B2B price list detail synchronization.", syncClient => syncClient.SyncInB2BPriceListsDto(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncPriceListsMultimarca", "Run multimarca price list synchronization.", syncClient => syncClient.SyncPriceListsMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncInPriceListsMultimarca", "Run inbound multimarca price list synchronization.", syncClient => syncClient.SyncInPriceListsMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncTileMenuCategory", "Run tile menu category synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncTileMenuCategory)),
                ExplicitOperation("SyncTileMenuStyle", "Run tile menu style synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncTileMenuStyle), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncTileMenuStyleMultimarca", "Run multimarca tile menu style synchronization.", syncClient => syncClient.SyncTileMenuStyleMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncVoucherGenerationsMultimarca", "Run multimarca voucher generation synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncVoucherGenerationsMultimarca), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncStoreSetup", "Run store setup synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncStoreSetup)),
                ExplicitOperation("SyncInPromotionsPOS", "Run inbound POS promotion synchronization.", syncClient => syncClient.SyncInPromotionsPOS(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInPromotionsPOSMultimarca", "Run inbound multimarca POS promotion synchronization.", syncClient => syncClient.SyncInPromotionsPOSMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncInPromotionStores", "Run promotion store synchronization.", syncClient => syncClient.SyncInPromotionStores()),
                ExplicitOperation("SyncInProductImagesPOS", "Run inbound POS product image synchronization.", syncClient => syncClient.SyncInProductImagesPOS(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInProductImagesPOSMultimarca", "Run inbound multimarca POS product image synchronization.", syncClient => syncClient.SyncInProductImagesPOSMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncInTranslations", "Run inbound translation synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncInTranslations)),
                ExplicitOperation("SyncContactsAndFidelityCards", "Run contact and fidelity card synchronization.", syncClient => syncClient.SyncContactsAndFidelityCards()),
                ExplicitOperation("SyncAlternativeAddresses", "Run alternative address synchronization.", syncClient => syncClient.RunWithTableUpdates(syncClient.SyncAlternativeAddresses)),
                ExplicitOperation("SyncInWorkOrders", "Run inbound work order synchronization.", syncClient => syncClient.SyncInWorkOrders(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInEntranceGoods", "Run inbound entrance goods synchronization.", syncClient => syncClient.SyncInEntranceGoods(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInEntranceGoodsMultimarca", "Run inbound multimarca entrance goods synchronization.", syncClient => syncClient.SyncInEntranceGoodsMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncInStoreOrders", "Run inbound store order synchronization.", syncClient => syncClient.SyncInStoreOrders(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInPurchaseOrders", "Run inbound purchase order synchronization.", syncClient => syncClient.SyncInPurchaseOrders(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInPurchaseOrdersMultimarca", "Run inbound multimarca purchase order synchronization.", syncClient => syncClient.SyncInPurchaseOrders(true), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncInItemTemplates", "Run inbound item template synchronization.", syncClient => syncClient.SyncInItemTemplates(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInItemTemplatesMultimarca", "Run inbound multimarca item template synchronization.", syncClient => syncClient.SyncInItemTemplatesMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncInProductContainers", "Run inbound product container synchronization.", syncClient => syncClient.SyncInProductContainers(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInProductContainersMultimarca", "Run inbound multimarca product container synchronization.", syncClient => syncClient.SyncInProductContainersMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncInExternalMovements", "Run inbound external movement synchronization.", syncClient => syncClient.SyncInExternalMovements(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncInExternalMovementsMultimarca", "Run inbound multimarca external movement synchronization.", syncClient => syncClient.SyncInExternalMovementsMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncOutContacts", "Run outbound contact synchronization.", syncClient => syncClient.SyncOutContacts()),
                ExplicitOperation("SyncOutDeliveryDocuments", "Run outbound delivery document synchronization.", syncClient => syncClient.SyncOutDeliveryDocuments(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutDeliveryDocumentsMultimarca", "Run outbound multimarca delivery document synchronization.", syncClient => syncClient.SyncOutDeliveryDocumentsMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncOutEntranceGoodsOrders", "Run outbound entrance goods order synchronization.", syncClient => syncClient.SyncOutEntranceGoodsOrders(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutInvoicesHQR", "Run outbound HQR invoice synchronization.", syncClient => syncClient.SyncOutInvoicesHQR()),
                ExplicitOperation("SyncOutStoreMonthClosesHQR", "Run outbound HQR store month close synchronization.", syncClient => syncClient.SyncOutStoreMonthClosesHQR(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutStoreYearClosesHQR", "Run outbound HQR store year close synchronization.", syncClient => syncClient.SyncOutStoreYearClosesHQR(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutMoneyMovementsHQR", "Run outbound HQR money movement synchronization.", syncClient => syncClient.SyncOutMoneyMovementsHQR(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutStoreOrdersHQR", "Run outbound HQR store order synchronization.", syncClient => syncClient.SyncOutStoreOrdersHQR(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutAttachments", "Run outbound attachment synchronization.", syncClient => syncClient.SyncOutAttachments(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutProgressives", "Run outbound progressive synchronization.", syncClient => syncClient.SyncOutProgressives(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutContactClusterDetails", "Run outbound contact cluster detail synchronization.", syncClient => syncClient.SyncOutContactClusterDetails(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutFidelityTransactions", "Run outbound fidelity transaction synchronization.", syncClient => syncClient.SyncOutFidelityTransactions(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutProductContainers", "Run outbound product container synchronization.", syncClient => syncClient.SyncOutProductContainers(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutStorePrescribers", "Run outbound store prescriber synchronization.", syncClient => syncClient.SyncOutStorePrescribers(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutClinicalStatusHQR", "Run outbound HQR clinical status synchronization.", syncClient => syncClient.SyncOutClinicalStatusHQR(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutProspects", "Run outbound prospect synchronization.", syncClient => syncClient.SyncOutProspects(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutPurchaseOrders", "Run outbound purchase order synchronization.", syncClient => syncClient.SyncOutPurchaseOrders(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutWorkOrders", "Run outbound work order synchronization.", syncClient => syncClient.SyncOutWorkOrders(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutInventoriesProductContainers", "Run outbound inventory product container synchronization.", syncClient => syncClient.SyncOutInventoriesProductContainers(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutInventories", "Run outbound inventory synchronization.", syncClient => syncClient.SyncOutInventories(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutStoreDayClose", "Run outbound store day close synchronization.", syncClient => syncClient.SyncOutStoreDayClose(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutReceipts", "Run outbound receipt synchronization.", syncClient => syncClient.SyncOutReceipts(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutReceiptsMultimarca", "Run outbound multimarca receipt synchronization.", syncClient => syncClient.SyncOutReceiptsMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncOutMovementsHQR", "Run outbound HQR movement synchronization.", syncClient => syncClient.SyncOutMovementsHQR(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutMovementsHQRMultimarca", "Run outbound multimarca HQR movement synchronization.", syncClient => syncClient.SyncOutMovementsHQRMultimarca(), SyncStoreModeCompatibility.MultimarcaStoreOnly),
                ExplicitOperation("SyncOutSessionsHQR", "Run outbound HQR session synchronization.", syncClient => syncClient.SyncOutSessionsHQR()),
                ExplicitOperation("SyncOutTransactionSignatures", "Run outbound transaction signature synchronization.", syncClient => syncClient.SyncOutTransactionSignatures(), SyncStoreModeCompatibility.StandardStoreOnly),
                ExplicitOperation("SyncOutApplicationLogHQR", "Run outbound HQR application log synchronization.", syncClient => syncClient.SyncOutApplicationLogHQR(), SyncStoreModeCompatibility.StandardStoreOnly)
            };
        }

        /// <summary>
        /// Every explicit operation uses its name as both the identifier and the display name,
        /// which is why name is passed twice below. Renaming an entry therefore changes both
        /// values. The category is always Explicit for entries built here.
        /// </summary>
        private static SyncOperationDescriptor ExplicitOperation(
            string name,
            string description,
            Func<SyncClient, Task> executeAsync,
            SyncStoreModeCompatibility storeModeCompatibility = SyncStoreModeCompatibility.AllStores)
        {
            // Argument order must match the SyncOperationDescriptor constructor: name, name again,
            // description, category, delegate, then store-mode compatibility.
            return new SyncOperationDescriptor(
                name,
                name,
                description,
                SyncOperationCategory.Explicit,
                executeAsync,
                storeModeCompatibility);
        }

        /// <summary>
        /// Guarantees the wrapped operation sees freshly loaded table-update state. This matters
        /// because GetTableUpdates clears and rebuilds updatedTableNames on each call.
        /// GetTableUpdates swallows its own exceptions, so the operation still runs after a failed
        /// refresh. In that case it works with whatever the dictionary holds: it may be empty, or
        /// only partly rebuilt.
        /// </summary>
        private async Task RunWithTableUpdates(Func<Task> operation)
        {
            // Must complete before operation starts, since the operation's per-table checks depend
            // on the dictionary this call rebuilds.
            await GetTableUpdates();
            await operation();
        }

        /// <summary>
        /// Stores is synced by its single StoreId key with identity insert enabled. This lets the
        /// local rows keep the server's identity values instead of receiving newly generated ones.
        /// </summary>
        private async Task SyncInStores()
        {
            // The table name "Stores" is also used as the controller name, because no
            // controllerName is passed. It is lowercased inside SyncUpdatedTable before the update
            // check.
            await RunWithTableUpdates(() => SyncUpdatedTable<StoreDto, Store>("Stores", dto => new object[] { dto.StoreId }, true));
        }

        /// <summary>
        /// Asks the server which tables changed for this store and cash register, then records each
        /// one needing a download in updatedTableNames. The recorded value is the server's
        /// last-update time. Any exception is logged and not rethrown, so callers cannot tell
        /// failure from "nothing to update".
        /// </summary>
        public async Task GetTableUpdates()
        {
            _logger.LogInformation("Start Loading Update Tables");
            try
            {
                // Cleared first so tables from an earlier run never leak into this one. The side
                // effect is that an early return or an exception leaves the dictionary empty or
                // only partly filled.
                updatedTableNames.Clear();
                // Null storeId or cashRegister values are sent as 0 through GetValueOrDefault. The
                // request is still made when the client is not configured.
                var url = $"TableUpdates?storeId={storeId.GetValueOrDefault()}&cashRegister={cashRegister.GetValueOrDefault()}";
                // Rows with blank table names are dropped. Names differing only in case are
                // collapsed to the first occurrence, so "Stores" and "stores" count once. A null
                // response body turns the whole result into null through the null-conditional
                // operator.
                List<TableUpdateDto> serverTableUpdateDtos = (await client.GetFromJsonAsync<List<TableUpdateDto>>(url))?
                    .Where(x => !string.IsNullOrWhiteSpace(x.TableName))
                    .GroupBy(x => x.TableName, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .ToList();

                // Both a null body and an empty list end here with updatedTableNames left empty.
                // As a result, no table is considered updated.
                if (serverTableUpdateDtos == null || serverTableUpdateDtos.Count == 0)
                {
                    _logger.LogInformation($"All small tables are up to date");
                    return;
                }

                // Local rows are indexed case-insensitively, matching the grouping of the server
                // list, so lookups below succeed regardless of how either side cased the name.
                // Local duplicates keep only their first row.
                Dictionary<string, TableUpdate> clientTableUpdates = (await _context.TableUpdates.ToListAsync())
                    .GroupBy(x => x.TableName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
                // Lets SaveChangesAsync be skipped when every server table already has a local
                // row.
                bool addedAnyNewTableUpdate = false;
                foreach (TableUpdateDto serverTableUpdate in serverTableUpdateDtos)
                {
                    // A table the server knows but the client has never stored gets a local row
                    // with the default timestamp. It is also queued immediately with the server's
                    // time, because it has never been downloaded.
                    if (!clientTableUpdates.ContainsKey(serverTableUpdate.TableName))
                    {
                        var newTableUpdate = _context.TableUpdates.Add(new TableUpdate()
                        {
                            TableName = serverTableUpdate.TableName,
                            LastUpdateTime = TableUpdateSyncDefinitions.DefaultLastUpdateTime,
                            DownloadOrder = serverTableUpdate.DownloadOrder
                        }).Entity;
                        // Added to the lookup so the second loop can index it without a
                        // missing-key exception. That loop skips it anyway, since it is already in
                        // updatedTableNames.
                        clientTableUpdates.Add(newTableUpdate.TableName, newTableUpdate);
                        // A null server time falls back to the default timestamp. This same
                        // fallback applies in the comparison loop below.
                        updatedTableNames[serverTableUpdate.TableName] = serverTableUpdate.LastUpdateTime ?? TableUpdateSyncDefinitions.DefaultLastUpdateTime;
                        addedAnyNewTableUpdate = true;
                    }
                }

                if (addedAnyNewTableUpdate)
                {
                    // Persists new rows before any comparison. New tables therefore exist locally
                    // even if a later step throws, but they keep the default time until
                    // MarkTableAsUpdated runs.
                    await _context.SaveChangesAsync();
                }

                // Second pass compares timestamps for tables that already had a local row. Tables
                // queued as new in the first pass are skipped.
                foreach (TableUpdateDto serverTableUpdate in serverTableUpdateDtos)
                {
                    if (!updatedTableNames.ContainsKey(serverTableUpdate.TableName))
                    {
                        var lastServerUpdateTime = serverTableUpdate.LastUpdateTime ?? TableUpdateSyncDefinitions.DefaultLastUpdateTime;
                        // Safe to index directly: the first loop guaranteed every server table
                        // name is present in this case-insensitive dictionary.
                        var lastClientUpdateTime = clientTableUpdates[serverTableUpdate.TableName].LastUpdateTime ?? TableUpdateSyncDefinitions.DefaultLastUpdateTime;

                        // A table is queued when the server reports the default timestamp (null is
                        // treated the same) or when the local time is older. For example, local T1
                        // against server T2 with T1 < T2 queues the table with T2. Equal times
                        // skip it. A server at the default value always forces a download.
                        if (lastServerUpdateTime == TableUpdateSyncDefinitions.DefaultLastUpdateTime || lastClientUpdateTime < lastServerUpdateTime)
                        {
                            updatedTableNames.Add(serverTableUpdate.TableName, lastServerUpdateTime);
                        }
                    }
                }

                // Also reached when the server lists tables but none is newer locally, so the same
                // message covers both ways of finding nothing to do.
                if (updatedTableNames.Count == 0)
                {
                    _logger.LogInformation($"All small tables are up to date");
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. The method returns normally, and the wrapped
                // operation in RunWithTableUpdates still runs afterward.
                _logger.LogError($"Error with exception: {ex}");
                return;
            }
        }

        /// <summary>
        /// Downloads one table only when IsTableUpdated accepts its lowercased name. keySelector
        /// returns the key values of each DTO, for example one StoreId for Stores.
        /// deleteTableBeforeInsert empties the local table first. controllerName changes only the
        /// name handed to SyncIn, not the name used for the update check or marking. Exceptions are
        /// logged and swallowed, leaving the table unmarked.
        /// </summary>
        public async Task SyncUpdatedTable<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false, bool deleteTableBeforeInsert = false, string? controllerName = null) where TEntity : class
        {
            try
            {
                // ToLower follows the current culture. The lowercased name is used for both
                // IsTableUpdated and MarkTableAsUpdated, so the check and the mark always refer to
                // the same key whatever casing the caller passed.
                var normalizedTableName = tableName.ToLower();
                if (IsTableUpdated(normalizedTableName))
                {
                    if (deleteTableBeforeInsert)
                    {
                        // The delete happens before SyncIn and is not undone on failure. If the
                        // download then fails or throws, the local table stays empty until a later
                        // successful run.
                        await this.DeleteTable<TEntity>();
                    }
                    // From here tableName may hold the controller name. normalizedTableName still
                    // holds the original table name for marking.
                    tableName = controllerName ?? tableName;
                    // The table is marked done only after SyncIn reports success. A failed
                    // download keeps the table marked stale, so the next refresh retries it.
                    if (await this.SyncIn<TDto, TEntity>(tableName!, keySelector, useIdentityInsert))
                    {
                        await MarkTableAsUpdated(normalizedTableName);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure from DeleteTable, SyncIn or MarkTableAsUpdated lands here. The table
                // is then left unmarked, but any earlier delete is not reversed.
                _logger.LogError($"Error with exception: {exception}");
            }
        }
    }
}
