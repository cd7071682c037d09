/*
 * Downloads product, style, barcode and city data from the sync web API and writes it into the
 * local database. SyncProducts asks for rows changed since the newest local ModifyTime and upserts
 * each table in turn, while SyncProductsForMultimarcaStore keeps a separate IntegrationTimestamp
 * per table, swaps external keys for local ones before upserting, and moves each table's timestamp
 * forward only after that table is stored. Cities are fetched page by page, bulk-copied into a
 * temporary staging table and merged into dbo.Cities on a connection of their own. All paths share
 * _context, storeId and the HTTP client.
 */
using Dtos;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AutoMapper;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Maps each local StyleId to its ExternalCode read as an int; ids in localStyleIds with no
        /// Style row are simply missing from the result.
        /// </summary>
        private async Task<Dictionary<int, int>> GetLocalStyleExternalCodeMapAsync(List<int> localStyleIds)
        {
            // ExternalCode is text: a style whose code is not a number has no head-office id and is
            // left out of the map.
            return (await _context.Set<Style>().Where(s => localStyleIds.Contains(s.StyleId)).Select(s => new
            {
                StyleId = s.StyleId,
                ExternalCode = s.ExternalCode
            }).ToListAsync()).Where(s => int.TryParse(s.ExternalCode, out _)).ToDictionary(s => s.StyleId, s => int.Parse(s.ExternalCode!));
        }

        /// <summary>
        /// Every table's download, check and upsert happens inside one try, so the first failure
        /// stops the remaining tables and is only logged, never rethrown.
        /// </summary>
        public async Task SyncProducts()
        {
            var tableName = "";
            try
            {
                // The since-value for Products, ProductFeatures and ProductSuppliers all comes
                // from the newest local Products.ModifyTime; Styles and StyleBarcodes compute
                // their own.
                DateTime? maxModifyTime = _context.Products.Max(x => x.ModifyTime);
                // With an empty Products table, Max returns null and the request asks for
                // everything since 1900-01-01, i.e. a full download.
                DateTime lastUpdateTime = maxModifyTime ?? new DateTime(1900, 1, 1);
                // The round-trip "o" format contains colons (for example
                // 1900-01-01T00:00:00.0000000), so it is escaped before going into the query
                // string.
                string lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                int? distributionStoreClusterId = GetDistributionStoreClusterId(storeId);

                // First throws if the store has no Store row, which ends the sync before any table
                // is requested.
                int companyId = _context.Set<Store>().Where(s => s.StoreId == storeId)
                    .Select(s => s.CompanyId).First();

                tableName = "Products";
                string uri = $"{tableName}?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId.HasValue)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }

                // A CompanyId of 0 is treated as no company, and the parameter is left off the
                // request.
                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }

                _logger.LogInformation("Getting " + tableName);
                // For example, with cluster 3 and company 5 this requests
                // Products?lastUpdateTime=...&distributionStoreClusterId=3&companyId=5.
                List<ProductDto> products = await GetBigDtos<ProductDto, Product>(uri);
                CheckDtos(products, tableName);
                await UpsertDtos<ProductDto, Product>(tableName, delegate (ProductDto dto)
                {
                    // The key array returned here is the identity UpsertDtos uses for a Products
                    // row.
                    return new object[] { dto.ProductId };
                }, false, products);

                tableName = "ProductFeatures";
                uri = $"{tableName}?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId.HasValue)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }

                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }

                _logger.LogInformation("Getting " + tableName);
                List<ProductFeatureDto> productFeatures = await GetBigDtos<ProductFeatureDto, ProductFeature>(uri);
                CheckDtos(productFeatures, tableName);
                await UpsertDtos<ProductFeatureDto, ProductFeature>(tableName, delegate (ProductFeatureDto dto)
                {
                    return new object[] { dto.ProductFeatureId };
                }, false, productFeatures);

                tableName = "ProductSuppliers";
                uri = $"{tableName}?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId.HasValue)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }

                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }

                _logger.LogInformation("Getting " + tableName);
                List<ProductSupplierDto> productSuppliers = await GetBigDtos<ProductSupplierDto, ProductSupplier>(uri);
                CheckDtos(productSuppliers, tableName);
                await UpsertDtos<ProductSupplierDto, ProductSupplier>(tableName, delegate (ProductSupplierDto dto)
                {
                    return new object[] { dto.ProductSupplierId };
                }, false, productSuppliers);

                tableName = "Styles";
                // Styles switches to its own since-value, so a style changed after the newest
                // product is still fetched.
                maxModifyTime = _context.Styles.Max(x => x.ModifyTime);
                lastUpdateTime = maxModifyTime ?? new DateTime(1900, 1, 1);
                lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                uri = $"{tableName}?lastUpdateTime={lastUpdateTimeUri}";
                if (distributionStoreClusterId.HasValue)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }

                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }

                _logger.LogInformation("Getting " + tableName);
                List<StyleDto> styles = await GetBigDtos<StyleDto, Style>(uri);
                CheckDtos(styles, tableName);
                await UpsertDtos<StyleDto, Style>(tableName, delegate (StyleDto dto)
                {
                    return new object[] { dto.StyleId };
                }, false, styles);

                tableName = "StyleBarcodes";
                maxModifyTime = _context.StyleBarcodes.Max(x => x.ModifyTime);
                lastUpdateTime = maxModifyTime ?? new DateTime(1900, 1, 1);
                lastUpdateTimeUri = Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                uri = $"{tableName}?lastUpdateTime={lastUpdateTimeUri}";
                // StyleBarcodes is the only request in this method that also passes storeId, and
                // it adds it only when storeId has a value.
                if (storeId.HasValue)
                {
                    uri += $"&storeId={storeId}";
                }

                if (distributionStoreClusterId.HasValue)
                {
                    uri += $"&distributionStoreClusterId={distributionStoreClusterId}";
                }

                if (companyId != 0)
                {
                    uri += $"&companyId={companyId}";
                }

                _logger.LogInformation("Getting " + tableName);
                List<StyleBarcodeDto> styleBarcodes = await GetBigDtos<StyleBarcodeDto, StyleBarcode>(uri);
                CheckDtos(styleBarcodes, tableName);
                await UpsertDtos<StyleBarcodeDto, StyleBarcode>(tableName, delegate (StyleBarcodeDto dto)
                {
                    // Barcodes are keyed by the Barcode value itself rather than by a numeric id.
                    return new object[] { dto.Barcode };
                }, false, styleBarcodes);
            }
            catch (Exception ex)
            {
                // tableName holds the table being processed when the exception was thrown, so the
                // log names where the sync stopped.
                _logger.LogError(ex, "Error downloading " + tableName, ex);
            }
        }

        /// <summary>
        /// Each table is saved as soon as its timestamp is moved, so if a later table fails, the
        /// tables already done keep their new timestamps and the failed one and those after it are
        /// retried from their old ones.
        /// </summary>
        public async Task SyncProductsForMultimarcaStore()
        {
            var tableName = "";
            try
            {
                // The start time, not the finish time, becomes the stored timestamp, so rows
                // changed on the server while this run is downloading fall after it and are
                // fetched again on the next run.
                var importStartTime = DateTime.Now;

                int? distributionStoreClusterId = GetDistributionStoreClusterId(storeId);

                int companyId = _context.Set<Store>().Where(s => s.StoreId == storeId)
                    .Select(s => s.CompanyId).First();

                tableName = "Products";
                // The returned IntegrationTimestamp is the same object the caller later updates,
                // which is what lets the following SaveChangesAsync persist the new since-value.
                var (integrationTimestamp, uri) = await CreateMultimarcaSyncUrlAsync(tableName, distributionStoreClusterId, companyId);
                List<ProductDto> productDtos = await GetBigDtos<ProductDto, Product>(uri);
                CheckDtos(productDtos, tableName);

                // Products is the only table here that is called with prependHashToCode true.
                await ReplaceDtoExternalKeysWithInternalKeys<ProductDto, Product>(productDtos, prependHashToCode: true);
                // Products take a dedicated upsert method, unlike the other four tables, which go
                // through UpsertDtos or UpsertDtosByExternalCode.
                await UpsertMultimarcaProducts(productDtos);

                // Assigned only after the upsert has finished; if the upsert throws, the old
                // timestamp stays and the same range is requested again.
                integrationTimestamp.Timestamp = importStartTime;
                await _context.SaveChangesAsync();

                tableName = "ProductFeatures";
                (integrationTimestamp, uri) = await CreateMultimarcaSyncUrlAsync(tableName, distributionStoreClusterId, companyId);
                List<ProductFeatureDto> productFeatureDtos = await GetBigDtos<ProductFeatureDto, ProductFeature>(uri);
                CheckDtos(productFeatureDtos, tableName);

                await ReplaceDtoExternalKeysWithInternalKeys<ProductFeatureDto, ProductFeature>(productFeatureDtos, prependHashToCode: false);

                await UpsertDtos<ProductFeatureDto, ProductFeature>(tableName, delegate (ProductFeatureDto dto)
                {
                    return new object[] { dto.ProductFeatureId };
                }, false, productFeatureDtos);

                integrationTimestamp.Timestamp = importStartTime;
                await _context.SaveChangesAsync();

                tableName = "ProductSuppliers";
                (integrationTimestamp, uri) = await CreateMultimarcaSyncUrlAsync(tableName, distributionStoreClusterId, companyId);
                List<ProductSupplierDto> productSupplierDtos = await GetBigDtos<ProductSupplierDto, ProductSupplier>(uri);
                CheckDtos(productSupplierDtos, tableName);

                await ReplaceDtoExternalKeysWithInternalKeys<ProductSupplierDto, ProductSupplier>(productSupplierDtos, prependHashToCode: false);

                await UpsertDtos<ProductSupplierDto, ProductSupplier>(tableName, delegate (ProductSupplierDto dto)
                {
                    return new object[] { dto.ProductSupplierId };
                }, false, productSupplierDtos);

                integrationTimestamp.Timestamp = importStartTime;
                await _context.SaveChangesAsync();

                tableName = "Styles";
                (integrationTimestamp, uri) = await CreateMultimarcaSyncUrlAsync(tableName, distributionStoreClusterId, companyId);
                List<StyleDto> styleDtos = await GetBigDtos<StyleDto, Style>(uri);
                CheckDtos(styleDtos, tableName);
                await ReplaceDtoExternalKeysWithInternalKeys<StyleDto, Style>(styleDtos, prependHashToCode: false);

                // Styles are the only table here written by matching on external code rather than
                // through UpsertDtos.
                await UpsertDtosByExternalCode<StyleDto, Style>(tableName, delegate (StyleDto dto)
                {
                    return new object[] { dto.StyleId };
                }, styleDtos);

                integrationTimestamp.Timestamp = importStartTime;
                await _context.SaveChangesAsync();

                tableName = "StyleBarcodes";
                (integrationTimestamp, uri) = await CreateMultimarcaSyncUrlAsync(tableName, distributionStoreClusterId, companyId);
                List<StyleBarcodeDto> styleBarcodeDtos = await GetBigDtos<StyleBarcodeDto, StyleBarcode>(uri);
                CheckDtos(styleBarcodeDtos, tableName);
                await ReplaceDtoExternalKeysWithInternalKeys<StyleBarcodeDto, StyleBarcode>(styleBarcodeDtos, prependHashToCode: false);

                await UpsertDtos<StyleBarcodeDto, StyleBarcode>(tableName, delegate (StyleBarcodeDto dto)
                {
                    return new object[] { dto.Barcode };
                }, false, styleBarcodeDtos);

                integrationTimestamp.Timestamp = importStartTime;
                await _context.SaveChangesAsync();


            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName, ex);
            }
        }

        /// <summary>
        /// Builds the request path for one table from its stored since-value. For example, with
        /// company 5 and no cluster the result is Products?lastUpdateTime=&lt;escaped
        /// timestamp&gt;&amp;companyId=5.
        /// </summary>
        private async Task<(IntegrationTimestamp integrationTimestamp, string uri)> CreateMultimarcaSyncUrlAsync(string tableName, int? distributionStoreClusterId, int companyId)
        {
            // The table name plus the fixed "IPOS" value select which stored timestamp row is read
            // or created.
            IntegrationTimestamp integrationTimestamp = await GetOrCreateIntegrationTimestamp(tableName, "IPOS");
            string lastUpdateTimeUri = Uri.EscapeDataString(integrationTimestamp.Timestamp.ToString("o"));

            var queryParts = new List<string>
    {
        $"lastUpdateTime={lastUpdateTimeUri}"
    };

            // The cluster filter is added only when the store has a distribution store cluster.
            if (distributionStoreClusterId != null)
                queryParts.Add($"distributionStoreClusterId={distributionStoreClusterId}");          

            if (companyId != 0)
                queryParts.Add($"companyId={companyId}");
            _logger.LogInformation("Getting Multimarca {TableName}", tableName);
            string uri = tableName;

            if (queryParts.Count > 0)
                uri += "?" + string.Join("&", queryParts);

            return (integrationTimestamp, uri);
        }

        /// <summary>
        /// Runs the city download only when the table is flagged as updated, and clears the flag
        /// afterwards; errors are logged here and not passed on.
        /// </summary>
        private async Task SyncUpdatedCitiesTable()
        {
            try
            {
                // The lower-case name, "cities", is the key used for both the check and the mark.
                var normalizedTableName = "Cities".ToLower();
                // When the configured endpoint equals this exact value, the updated-flag is
                // neither checked nor set, so cities are downloaded on every call.
                bool isTellatroEndpoint = _configuration["SyncWebApiEndpoint"] == "https://203.0.113.10:5001/api/";
                if (!isTellatroEndpoint && !IsTableUpdated(normalizedTableName))
                {
                    return;
                }

                await SyncInCities();
                if (!isTellatroEndpoint)
                {
                    // The table is marked only after SyncInCities returns; because SyncInCities
                    // rethrows, a failed download leaves the flag unset and is retried next time.
                    await MarkTableAsUpdated(normalizedTableName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Reads every page into memory first and then merges once, so BulkUpsertCities sees the
        /// complete list.
        /// </summary>
        private async Task SyncInCities()
        {
            var tableName = "Cities";
            try
            {
                _logger.LogInformation("Getting {TableName}", tableName);
                int skipCount = 0;
                int totalCount = 0;
                var allDtos = new List<CityDto>();

                while (true)
                {
                    // For example, with cityBatchSize 500, the third request is
                    // Cities?top=500&skip=1000&storeId=<storeId, or 0 when it is null>.
                    var uri = $"{tableName}?top={cityBatchSize}&skip={skipCount}&storeId={storeId ?? 0}";
                    if (cashRegister != null)
                    {
                        uri += $"&cashRegister={cashRegister}";
                    }

                    // A null JSON body is treated as an empty page on the next line, which ends
                    // the loop.
                    var dtosFromEndpoint = await client.GetFromJsonAsync<List<CityDto>>(uri);
                    var dtos = dtosFromEndpoint ?? [];
                    CheckDtos(dtos, tableName);

                    // An empty page ends paging; with exactly 1000 cities and batches of 500, this
                    // is the page that stops the loop after skip=1000.
                    if (dtos.Count == 0)
                    {
                        break;
                    }

                    // Pages are gathered and merged once after the last one, since the merge
                    // deletes the cities it is not given (without KeepExisting).
                    allDtos.AddRange(dtos);

                    totalCount += dtos.Count;
                    _logger.LogInformation("Downloaded {BatchCount} Cities, total so far: {TotalCount}", dtos.Count, totalCount);

                    // If the server returns more rows than top asked for, it is taken as ignoring
                    // paging, and asking again with a larger skip would fetch the same rows.
                    if (dtos.Count > cityBatchSize)
                    {
                        _logger.LogWarning(
                            "Cities endpoint returned {BatchCount} items while only {RequestedCount} were requested. Paging was not applied; stopping after the first response to avoid duplicate downloads.",
                            dtos.Count,
                            cityBatchSize);
                        break;
                    }

                    // A short page is the last page: 1200 cities in batches of 500 arrive as 500,
                    // 500 and 200, and the loop stops after the 200 without another request.
                    if (dtos.Count < cityBatchSize)
                    {
                        break;
                    }

                    skipCount += cityBatchSize;
                }

                // With no cities downloaded, the merge is skipped, so an empty response never runs
                // the DELETE branch against the whole table.
                if (allDtos.Count > 0)
                {
                    await BulkUpsertCities(allDtos);
                }

                _logger.LogInformation("Cities synced successfully: {TotalCount} rows", totalCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading {TableName}", tableName);
                // Rethrown so that SyncUpdatedCitiesTable skips MarkTableAsUpdated after a
                // failure.
                throw;
            }
        }

        /// <summary>
        /// The bulk steps run on their own SqlConnection, opened with the context's connection
        /// string.
        /// </summary>
        private string BuildBulkSqlConnectionString()
        {
            return _context.Database.GetConnectionString()
                ?? throw new InvalidOperationException("Local database connection string is not configured.");
        }

        /// <summary>
        /// The staging table exists only in this connection's session, so creating it, bulk-copying
        /// into it and merging from it must all use the same sqlConnection.
        /// </summary>
        private async Task BulkUpsertCities(List<CityDto> dtos)
        {
            // A missing KeepExisting setting reads as false, which adds the delete branch to the
            // merge.
            var keepExisting = _configuration.GetValue<bool>("KeepExisting");
            var bulkConnectionString = BuildBulkSqlConnectionString();
            var dataTable = CreateCityDataTable(dtos);

            using var sqlConnection = new SqlConnection(bulkConnectionString);
            await sqlConnection.OpenAsync();

            // The # prefix makes a session-local temporary table, and the N format gives a
            // 32-digit hex GUID with no dashes, so concurrent runs use different names.
            var stagingTableName = $"#CitySync_{Guid.NewGuid():N}";
            // CityId is the primary key, so a CityId repeated across downloaded pages makes the
            // bulk copy fail and nothing is merged.
            var createTableSql = $"""
                CREATE TABLE [{stagingTableName}](
                    [CityId] INT NOT NULL PRIMARY KEY,
                    [Code] NVARCHAR(50) NULL,
                    [Name] NVARCHAR(255) NULL,
                    [RegionCode] NVARCHAR(50) NULL,
                    [CountryId] INT NOT NULL
                );
                """;

            using (var createCommand = sqlConnection.CreateCommand())
            {
                createCommand.CommandText = createTableSql;
                await createCommand.ExecuteNonQueryAsync();
            }

            // A BulkCopyTimeout of 0 removes the time limit, so a large city list is not cut off
            // partway.
            using (var bulkCopy = new SqlBulkCopy(sqlConnection)
            {
                DestinationTableName = stagingTableName,
                BulkCopyTimeout = 0
            })
            {
                // Mappings are made by name from the DataTable columns built in
                // CreateCityDataTable to the staging columns.
                bulkCopy.ColumnMappings.Add("CityId", "CityId");
                bulkCopy.ColumnMappings.Add("Code", "Code");
                bulkCopy.ColumnMappings.Add("Name", "Name");
                bulkCopy.ColumnMappings.Add("RegionCode", "RegionCode");
                bulkCopy.ColumnMappings.Add("CountryId", "CountryId");

                await bulkCopy.WriteToServerAsync(dataTable);
            }

            var mergeSqlBuilder = new System.Text.StringBuilder();
            // Matching CityIds are updated in place and new ones are inserted with their
            // downloaded ids.
            mergeSqlBuilder.Append($"""
                MERGE dbo.[Cities] AS target
                USING (
                    SELECT
                        [CityId],
                        [Code],
                        [Name],
                        [RegionCode],
                        [CountryId]
                    FROM [{stagingTableName}]
                ) AS source
                ON target.[CityId] = source.[CityId]
                WHEN MATCHED THEN
                    UPDATE SET
                        [Code] = source.[Code],
                        [Name] = source.[Name],
                        [RegionCode] = source.[RegionCode],
                        [CountryId] = source.[CountryId]
                WHEN NOT MATCHED BY TARGET THEN
                    INSERT (
                        [CityId],
                        [Code],
                        [Name],
                        [RegionCode],
                        [CountryId]
                    )
                    VALUES (
                        source.[CityId],
                        source.[Code],
                        source.[Name],
                        source.[RegionCode],
                        source.[CountryId]
                    )
                """);

            // Without KeepExisting, City rows whose CityId is not in the staging table, which holds
            // every downloaded page, are deleted.
            if (!keepExisting)
            {
                mergeSqlBuilder.Append($"""

                WHEN NOT MATCHED BY SOURCE THEN
                    DELETE
                """);
            }

            // A T-SQL MERGE statement has to end with a semicolon, whether or not the delete
            // branch was appended.
            mergeSqlBuilder.Append(';');

            using var mergeCommand = sqlConnection.CreateCommand();
            // 0 means no command timeout, so the merge may run as long as the server needs.
            mergeCommand.CommandTimeout = 0;
            mergeCommand.CommandText = mergeSqlBuilder.ToString();
            await mergeCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds an in-memory table with the same five columns as the staging table, one row per
        /// downloaded city.
        /// </summary>
        private static DataTable CreateCityDataTable(IEnumerable<CityDto> dtos)
        {
            var table = new DataTable();
            table.Columns.Add("CityId", typeof(int));
            table.Columns.Add("Code", typeof(string));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("RegionCode", typeof(string));
            table.Columns.Add("CountryId", typeof(int));

            foreach (var dto in dtos)
            {
                // The values are in column order; Code, Name and RegionCode may be null and are
                // passed as DBNull.Value so the row stores SQL NULL.
                table.Rows.Add(
                    dto.CityId,
                    ToCityDbValue(dto.Code),
                    ToCityDbValue(dto.Name),
                    ToCityDbValue(dto.RegionCode),
                    dto.CountryId);
            }

            return table;
        }

        /// <summary>
        /// Returns the value unchanged unless it is null, in which case DBNull.Value is returned.
        /// </summary>
        private static object ToCityDbValue<T>(T value)
        {
            if (value != null)
            {
                return value;
            }

            return DBNull.Value;
        }
    }
}
