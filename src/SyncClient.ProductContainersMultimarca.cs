/*
 * Pulls product containers and their detail rows from the head-office API and writes them into the
 * local database. It asks only for containers changed since the stored "ProductContainers"/"IPOS"
 * timestamp, narrowed by the store's cluster, company, store and cash register. The fetched
 * details have their remote style ids turned into local StyleIds. The local details of each
 * incoming container are deleted, the containers are upserted, and then the details are upserted.
 * Only after that is the run's start time stored as the new timestamp. GetPkValues gives the
 * upsert each DTO's key values, read from the EF model.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using NLog.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SyncClient
{
    public partial class SyncClient
    {
        public async Task SyncInProductContainersMultimarca()
        {
            try
            {
                var integrationTimestamp = await GetOrCreateIntegrationTimestamp("ProductContainers", "IPOS");
                var lastUpdateTime = integrationTimestamp.Timestamp;
                // Taken before the fetch, so a container changed while this run fetches and saves
                // is asked for again next time.
                var syncStartTime = DateTime.UtcNow;
                // The "o" round-trip format keeps fractional seconds and the DateTimeKind. It
                // holds ':' and can hold '+', which would be read as a space in a query string
                // unless escaped.
                var encodedLastUpdateTime = Uri.EscapeDataString(lastUpdateTime.ToString("o"));
                var endpoint = $"ProductContainers?lastUpdateTime={encodedLastUpdateTime}";

                var distributionStoreClusterId = GetDistributionStoreClusterId(storeId);

                // FirstOrDefault yields 0 when no Store row matches, and a 0 leaves the company
                // filter off.
                var companyId = _context.Set<Store>().Where(s => s.StoreId == storeId).Select(s => s.CompanyId).FirstOrDefault();

                if (distributionStoreClusterId.HasValue)
                    endpoint += $"&distributionStoreClusterId={distributionStoreClusterId}";

                if (companyId != 0)
                    endpoint += $"&companyId={companyId}";

                // The store filter is always sent, while the cluster, company and cash-register
                // filters are added only when known.
                endpoint += $"&storeId={storeId}";

                if (cashRegister.HasValue)
                    endpoint += $"&cashRegister={cashRegister}";

                _logger.LogInformation("Getting {TableName}", "ProductContainers");
                List<ProductContainerDto> containerDtos = await GetBigDtos<ProductContainerDto, ProductContainer>(endpoint, false);

                CheckDtos(containerDtos, "ProductContainers");

                // An empty answer still moves the timestamp to this run's start, so the next run
                // does not ask again from the older time.
                if (containerDtos == null || containerDtos.Count == 0)
                {
                    integrationTimestamp.Timestamp = syncStartTime;
                    await _context.SaveChangesAsync();
                    _logger.LogInformation("No ProductContainers to sync.");
                    return;
                }

                // Containers whose detail list is null add nothing. The list is flattened before
                // the containers are stripped of their details below.
                List<ProductContainerDetailDto>? containerDetailsDtos = containerDtos
                    .SelectMany(dto => dto.ProductContainerDetails ?? new List<ProductContainerDetailDto>())
                    .ToList();

                if (containerDetailsDtos.Count > 0)
                {
                    // At this point each detail's StyleId holds the head-office id. Only positive
                    // ids are looked up, so a detail with 0 falls into the warning branch below.
                    var remoteStyleCodes = containerDetailsDtos
                        .Where(d => d.StyleId > 0)
                        .Select(d => d.StyleId.ToString())
                        .Distinct()
                        .ToList();

                    // Matches remote ids against Styles.ExternalCode as text. For example, remote
                    // id 42 with a local Style whose ExternalCode is "42" and whose StyleId is 7
                    // makes that detail's StyleId 7. Two Styles sharing an ExternalCode make
                    // ToDictionaryAsync throw, which ends the run through the catch.
                    var styleDict = await _context.Styles
                        .Where(x => x.ExternalCode != null && remoteStyleCodes.Contains(x.ExternalCode))
                        .Select(x => new { x.StyleId, x.ExternalCode })
                        .ToDictionaryAsync(x => x.ExternalCode!, x => x.StyleId);

                    foreach (var detailDto in containerDetailsDtos)
                    {
                        var remoteStyleCode = detailDto.StyleId.ToString();
                        if (styleDict.TryGetValue(remoteStyleCode, out var id))
                        {
                        detailDto.StyleId = id;
                        }
                        else
                        {
                            _logger.LogWarning("Style not found locally for ProductContainerDetail RowId {RowId}, remote StyleId {RemoteStyleId}", detailDto.ProductContainerRowId, remoteStyleCode);
                            // An unmatched detail is kept and still upserted, with StyleId 0.
                            detailDto.StyleId = 0;
                        }
                    }
                }

                // The containers then go to their upsert without children, and the remapped
                // details are written in their own upsert afterwards.
                foreach (var dto in containerDtos)
                    dto.ProductContainerDetails = null;

                var incomingContainerIds = containerDtos
                      .Select(p => p.ProductContainerId)
                      .Distinct()
                      .ToList();

                // Delete the existing detail for the incoming container before upserting.
                if (incomingContainerIds.Count > 0)
                {
                    // This removes every local detail of the incoming containers, so a detail that
                    // head office dropped is gone locally too. It is saved before the upserts
                    // write the new set.
                    var detailsToRemove = await _context.ProductContainerDetails
                        .Where(x => incomingContainerIds.Contains(x.ProductContainerId))
                        .ToListAsync();
                    if (detailsToRemove.Count > 0)
                    {
                        _context.ProductContainerDetails.RemoveRange(detailsToRemove);
                        await _context.SaveChangesAsync();
                    }
                }

                await UpsertDtos<ProductContainerDto, ProductContainer>(
                         "ProductContainers",
                         dto => GetPkValues(dto),
                         false,
                         containerDtos
                     );

                if (containerDetailsDtos.Count > 0)
                {
                    await UpsertDtos<ProductContainerDetailDto, ProductContainerDetail>(
                        "ProductContainerDetails",
                        dto => GetPkValues(dto),
                         true,
                        containerDetailsDtos
                    );
                }

                // Fetched again because the detail upsert cleared the tracker; changing the
                // earlier instance would not be saved.
                integrationTimestamp = await GetOrCreateIntegrationTimestamp("ProductContainers", "IPOS");
                // syncStartTime is written only after both upserts succeed. A thrown exception
                // skips this, so the next run asks from the old time again.
                integrationTimestamp.Timestamp = syncStartTime;
                await _context.SaveChangesAsync();

                _logger.LogInformation("Finished syncing ProductContainers. Containers: {ContainerCount}, Details: {DetailCount}",
                    containerDtos.Count, containerDetailsDtos.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while syncing ProductContainers");

                try
                {
                    // A failure while writing the application log is logged by itself, so it does
                    // not replace the original exception.
                    await WriteApplicationLogAsync(
                        "SyncIn",
                        "SyncInProductContainers",
                        $"Error during SyncIn for ProductContainers: {GetExceptionMessage(ex)}",
                        false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for SyncInProductContainers");
                }

                // Rethrows so the caller sees the failure.
                throw;
            }
        }

        /// <summary>
        /// The primary-key values of the entity that TDto maps to (the DTO's name less "Dto"),
        /// read from the DTO's properties of the same names, in key order.
        /// </summary>
        private object[] GetPkValues<TDto>(TDto dto)
        {
            // Finds the entity by its CLR name plus "Dto", so ProductContainerDetailDto maps to
            // ProductContainerDetail. First throws if no entity matches. The model is scanned on
            // every call, once per DTO.
            var entityType = _context.Model.GetEntityTypes().First(x => x.ClrType.Name + "Dto" == typeof(TDto).Name);
            return entityType.FindPrimaryKey()!.Properties
                .Select(property => typeof(TDto).GetProperty(property.Name)!.GetValue(dto)!)
                .ToArray();
        }
    }
}
