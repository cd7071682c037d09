/*
 * Downloads rows from an HTTP API page by page and writes them into the local EF Core database,
 * matching each DTO to an existing row by one of several kinds of key. The SyncIn entry points
 * read the newest last-update time already stored locally and build a query URL from it. They
 * fetch every page through GetBigDtos and hand the list to an upsert routine. The upsert variants
 * differ only in how they find an existing row: an EF key lookup, the ExportData mapping table, an
 * ExternalCode column, one named column, or a set of composite key columns. Each variant maps the
 * DTO onto the entity with AutoMapper, and reflection helpers keep primary keys stable on updates
 * and reset them on inserts. All of them share one _context, whose change tracker gathers the
 * changes until SaveChangesAsync.
 */
using AutoMapper;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Incremental download of one table: only rows newer than the local maximum of
        /// lastUpdateSelector are requested, then they are upserted by keySelector. On success two
        /// ApplicationLog entries result, one written by UpsertDtos and one here.
        /// </summary>
        public async Task SyncInBigLastUpdateTime<TDto, TEntity>(
                                    string tableName,
                                    Func<TDto, object[]> keySelector,
                                    System.Linq.Expressions.Expression<Func<TEntity, DateTime?>> lastUpdateSelector,
                                    bool useIdentityInsert = false) where TEntity : class
        {
            // Every failure is caught and logged, both to the logger and to ApplicationLog, and
            // nothing is rethrown, so the caller cannot tell from the returned task that the sync
            // failed.
            try
            {
                string url = tableName;

                // On an empty table MaxAsync over a nullable selector yields null, so the request
                // uses 1900-01-01 as its lower bound.
                DateTime lastUpdateTime = await _context.Set<TEntity>().MaxAsync(lastUpdateSelector) ?? new DateTime(1900, 1, 1);

                // The round-trip "o" format gives values such as 1900-01-01T00:00:00.0000000, and
                // escaping turns the colons into %3A so the value survives in the query string.
                url += "?lastUpdateTime=" + Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                _logger.LogInformation("Getting " + tableName);
                List<TDto> dtos = await GetBigDtos<TDto, TEntity>(url);

                CheckDtos(dtos, tableName);
                // Runs only after CheckDtos has returned, so an exception there skips the upsert
                // and goes to the catch block.
                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);

                string message = $"SyncIn for {tableName} completed successfully. DTOs processed: {dtos.Count}.";
                await WriteApplicationLogAsync(nameof(SyncInBigLastUpdateTime), tableName, message, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName);
                // The nested try keeps a failure to write the error entry from escaping the outer
                // catch; that failure goes only to the logger.
                try
                {
                    string errorMessage = $"Error during SyncIn for {tableName}: {GetExceptionMessage(ex)}";
                    await WriteApplicationLogAsync(nameof(SyncInBigLastUpdateTime), tableName, errorMessage, false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for " + tableName);
                }
            }
        }

        /// <summary>
        /// Same download as SyncInBigLastUpdateTime, but each DTO is matched through the ExportData
        /// table rather than by its own key. Errors are only logged here; no ApplicationLog entry
        /// is written on either success or failure.
        /// </summary>
        public async Task SyncInBigLastUpdateTimeByExternalId<TDto, TEntity>(
                                    string tableName,
                                    Func<TDto, object[]> keySelector,
                                    System.Linq.Expressions.Expression<Func<TEntity, DateTime?>> lastUpdateSelector) where TEntity : class
        {
            try
            {
                string url = tableName;

                DateTime lastUpdateTime = await _context.Set<TEntity>().MaxAsync(lastUpdateSelector) ?? new DateTime(1900, 1, 1);

                url += "?lastUpdateTime=" + Uri.EscapeDataString(lastUpdateTime.ToString("o"));

                _logger.LogInformation("Getting " + tableName);
                List<TDto> dtos = await GetBigDtos<TDto, TEntity>(url);

                CheckDtos(dtos, tableName);

                // Get ExternalId for each dto and replace ExternalIds with LocalIds in each foreign key
                await ReplaceDtoExternalKeysWithInternalKeys<TDto, TEntity>(dtos, false, true);

                // Insert new or update existing in local table
                string primaryKeyName = GetPrimaryKeyName<TEntity>();
                // The primary key name is passed as the exportType, so ExportData rows for this
                // entity are looked up and stored under that name.
                await InsertDtosWithExportData<TDto, TEntity>(primaryKeyName, keySelector, dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName);
            }
        }

        /// <summary>
        /// Returns the IntegrationTimestamp row for the entity and partner pair. When none exists,
        /// it creates one with both times set to 1900-01-01 and saves it at once. That save also
        /// commits any other pending changes in the shared context.
        /// </summary>
        private async Task<IntegrationTimestamp> GetOrCreateIntegrationTimestamp(string entityName, string partner)
        {
            var integrationTimestamp = await _context.IntegrationTimestamps
                .FirstOrDefaultAsync(x => x.EntityName == entityName && x.Partner == partner);

            if (integrationTimestamp == null)
            {
                integrationTimestamp = new IntegrationTimestamp
                {
                    EntityName = entityName,
                    Partner = partner,
                    LastExecutionTime = new DateTime(1900, 01, 01),
                    Timestamp = new DateTime(1900, 01, 01)
                };
                _context.Set<IntegrationTimestamp>().Add(integrationTimestamp);
                await _context.SaveChangesAsync();
            }

            return integrationTimestamp;
        }

        /// <summary>
        /// Collects every page of the endpoint into one list. With
        /// replaceExternalKeysWithInternalKeys set, each page has its foreign keys converted before
        /// it is added.
        /// </summary>
        public async Task<List<TDto>> GetBigDtos<TDto, TEntity>(string url, bool replaceExternalKeysWithInternalKeys = false) where TEntity : class
        {
            List<TDto> dtos = new List<TDto>();
            // The offset of the current page, and also the exact text that the Replace call
            // further down searches for in the URL.
            int skipCount = 0;

            // The query separator depends on what tableName already holds. With
            // "Items?lastUpdateTime=x" the result is
            // "Items?lastUpdateTime=x&top=1000&skip=0&storeId=…". Paging always starts at skip=0.
            url += $"{GetQuerySeparator(url)}top={top}&skip={skipCount}&storeId={storeId}";
            // The cashRegister filter is appended only when it has a value, so it never appears as
            // an empty parameter.
            if (cashRegister.HasValue)
            {
                url += $"&cashRegister={cashRegister}";
            }

            // The loop ends on a page shorter than top, on a page longer than top, or on a 404.
            // Any other error is rethrown.
            while (true)
            {
                try
                {
                    // A null body becomes an empty list. Its count is below a positive top, so it
                    // ends the loop like a final short page.
                    List<TDto> downloadedDtos = await client.GetFromJsonAsync<List<TDto>>(url) ?? new List<TDto>();

                    if (replaceExternalKeysWithInternalKeys)
                    {
                        await ReplaceDtoExternalKeysWithInternalKeys<TDto, TEntity>(downloadedDtos, false, true);
                    }

                    dtos.AddRange(downloadedDtos);

                    _logger.LogInformation("Downloaded {BatchCount} items, total so far: {TotalCount}",
                        downloadedDtos.Count, dtos.Count);

                    // Stop on oversized responses: the endpoint ignored paging, so the same rows
                    // would otherwise be requested again and again.
                    if (downloadedDtos.Count > top)
                    {
                        _logger.LogWarning(
                            "Endpoint returned {BatchCount} items while only {RequestedCount} were requested. Paging was not applied by {Url}; stopping after the first oversized response to avoid duplicate downloads.",
                            downloadedDtos.Count, top, url);
                        break;
                    }

                    // A full page always causes one more request. With top=1000 and 2500 rows the
                    // pages are 1000, 1000 and 500, which is three requests. With exactly 2000
                    // rows a third request returns 0 rows.
                    if (downloadedDtos.Count < top)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A 404 is read as "no more data": the rows gathered so far are returned. The
                    // test matches on the exception message text, not on a status code.
                    if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)"))
                    {
                        break;
                    }

                    // Pages already downloaded are discarded when the exception is rethrown.
                    _logger.LogError(ex, $"Failed to get DTOs for object {typeof(TEntity)}");
                    throw;
                }
                // Only the skip value is rewritten between pages. With top=1000, skip=0 becomes
                // skip=1000, then skip=2000.
                url = url.Replace($"skip={skipCount}", $"skip={skipCount + top}");
                skipCount += top;
            }

            return dtos;
        }

        /// <summary>
        /// Chooses the text that joins the next parameter to the URL: "Items" gives "?", "Items?"
        /// or "Items?a=1&amp;" give an empty string, and "Items?a=1" gives "&amp;".
        /// </summary>
        private static string GetQuerySeparator(string url)
        {
            if (!url.Contains('?'))
            {
                return "?";
            }

            return url.EndsWith('?') || url.EndsWith('&') ? string.Empty : "&";
        }

        /// <summary>
        /// Paging loop like GetBigDtos, but it rebuilds the whole URL for each page from endpoint
        /// and extraQuery. It stops only on a short page or a 404, because it has no check for
        /// oversized pages.
        /// </summary>
        private async Task<List<TDto>> GetPagedDtos<TDto>(string endpoint, string extraQuery)
        {
            var result = new List<TDto>();
            int skipCount = 0;
            while (true)
            {
                // extraQuery always follows '?', so an empty extraQuery produces
                // "endpoint?&top=…".
                string url = $"{endpoint}?{extraQuery}&top={top}&skip={skipCount}&storeId={storeId}";
                if (cashRegister.HasValue)
                {
                    url += $"&cashRegister={cashRegister}";
                }

                try
                {
                    var response = await client.GetFromJsonAsync<List<TDto>>(url) ?? new List<TDto>();
                    result.AddRange(response);
                    if (response.Count < top) break;
                }
                catch (Exception ex)
                {
                    if (ex is HttpRequestException && ex.Message.Contains("404 (Not Found)")) break;
                    _logger.LogError(ex, "Failed to get DTOs for endpoint {Endpoint}", endpoint);
                    throw;
                }
                skipCount += top;
            }
            return result;
        }

        /// <summary>
        /// The counts are taken before saving because SaveChangesAsync moves Added and Modified
        /// entries to Unchanged, after which both counts would read 0.
        /// </summary>
        private async Task LogAndSaveChangesAsync<TEntity>(string entityName) where TEntity : class
        {
            int addedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
            int updatedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);

            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Saved changes for {EntityName}: {AddedCount} added, {UpdatedCount} updated",
                entityName,
                addedCount,
                updatedCount);
        }

        /// <summary>
        /// Upserts by EF key lookup. FindAsync checks tracked entities first and then the database.
        /// When keySelector is null, no lookup is done and every DTO becomes a new row.
        /// </summary>
        public async Task UpsertDtos<TDto, TEntity>(
                                        string tableName,
                                        Func<TDto, object[]> keySelector,
                                        bool useIdentityInsert,
                                        List<TDto> dtos) where TEntity : class
        {
            foreach (var dto in dtos)
            {
                TEntity? entity = null;
                if (keySelector != null)
                {
                    object[] keyValues = keySelector(dto);
                    entity = await _context.Set<TEntity>().FindAsync(keyValues);
                }

                bool isNew = false;
                if (entity == null)
                {
                    // Requires TEntity to have a public parameterless constructor; otherwise this
                    // throws and the whole batch stops unsaved.
                    entity = Activator.CreateInstance<TEntity>();
                    isNew = true;
                }

                // An entity found by FindAsync is tracked, so mapping onto it is enough for EF to
                // detect the changes at save time; only new entities need Add.
                _mapper.Map(dto, entity);
                NormalizeEmptyByteArrays(entity);

                if (isNew)
                {
                    _context.Set<TEntity>().Add(entity);
                }
            }

            int addedCount = 0;
            int updatedCount = 0;

            // When keySelector is null both counts stay 0 in the log, even though every DTO was
            // added.
            if (keySelector != null)
            {
                addedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
                updatedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);
            }

            if (!useIdentityInsert)
            {
                await _context.SaveChangesAsync();
            }
            else
            {
                // SET IDENTITY_INSERT applies to one session. Opening the connection explicitly
                // keeps the SET and the save on the same connection; otherwise EF could open and
                // close a connection for each command.
                await _context.Database.OpenConnectionAsync();

                try
                {
                    // Any ']' in the table name is doubled so that the name cannot end the
                    // bracketed identifier early.
                    await _context.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT dbo.[{tableName?.Replace("]", "]]")}] ON");
                    await _context.SaveChangesAsync();
                }
                finally
                {
                    // The finally block turns identity insert off and closes the connection even
                    // when the save throws.
                    await _context.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT dbo.[{tableName?.Replace("]", "]]")}] OFF");
                    await _context.Database.CloseConnectionAsync();

                    // Only this path detaches every tracked entity, of any type, after saving. The
                    // plain save path above leaves them tracked for later calls.
                    _context.ChangeTracker.Clear();
                }
            }

            _logger.LogInformation(
                "Saved changes for {Url}: {AddedCount} added, {UpdatedCount} updated",
                tableName,
                addedCount,
                updatedCount);

            string message = $"SyncIn for {tableName} completed successfully. " +
                            $"Received DTOs: {dtos.Count}.";
            // Written only when the save succeeded, since an exception from the save leaves the
            // method before this line.
            await WriteApplicationLogAsync("SyncIn", tableName, message, true);
        }

        /// <summary>
        /// Upserts through the ExportData table, which maps an external key (ExportKey) to the
        /// local primary key (InternalKey) under an exportType. Each DTO is saved separately, so a
        /// failure partway through leaves the earlier DTOs committed.
        /// </summary>
        public async Task InsertDtosWithExportData<TDto, TEntity>(
                                      string exportType,
                                      Func<TDto, object[]> keySelector,
                                      List<TDto> dtos) where TEntity : class
        {
            int createdCount = 0;
            int updatedCount = 0;

            foreach (var dto in dtos)
            {
                object[] keyValues = keySelector(dto);

                // Only the first key value is used. A null, empty or null-first key skips just
                // this DTO.
                if (keyValues == null || keyValues.Length == 0 || keyValues[0] == null)
                {
                    _logger.LogWarning("Skipping {ExportType} because ExportKey is null", exportType);
                    continue;
                }

                string externalKey = keyValues[0].ToString();

                var exportData = await _context.ExportData
                    .FirstOrDefaultAsync(x => x.ExportType == exportType && x.ExportKey == externalKey);

                TEntity entity = null;
                bool isNew = false;

                // If a mapping exists but its row can no longer be found, a new row is created
                // below and the mapping is pointed at it.
                if (exportData != null && !string.IsNullOrWhiteSpace(exportData.InternalKey))
                {
                    entity = await FindEntityByPrimaryKey<TEntity>(exportData.InternalKey);
                }

                if (entity == null)
                {
                    entity = Activator.CreateInstance<TEntity>();
                    isNew = true;
                }

                // Preserve the primary key of an existing row so that mapping cannot overwrite it.
                object primaryKeyValue = isNew ? null : GetPrimaryKeyValue(entity);

                _mapper.Map(dto, entity);

                if (isNew)
                {
                    // A new row gets a default key so the database generates one. Any key value
                    // copied from the DTO is dropped.
                    ResetPrimaryKey(entity);
                    _context.Set<TEntity>().Add(entity);
                }
                else
                {
                    // Puts back the key read before mapping, converted to the key property's type.
                    SetPrimaryKeyValue(entity, primaryKeyValue);
                }

                NormalizeEmptyByteArrays(entity);

                // This first save must come before the mapping is written, because a
                // database-generated key is only known after the insert.
                await _context.SaveChangesAsync();

                string keyValue = GetPrimaryKeyValue(entity).ToString();

                if (exportData == null)
                {
                    exportData = new ExportDatum
                    {
                        ExportType = exportType,
                        ExportKey = externalKey,
                        InternalKey = keyValue
                    };
                    _context.ExportData.Add(exportData);
                }
                else
                {
                    exportData.InternalKey = keyValue;
                }
                // The second save stores the new or updated mapping, so each DTO costs two round
                // trips.
                await _context.SaveChangesAsync();

                if (isNew) createdCount++;
                else updatedCount++;
            }

            _logger.LogInformation(
                "{ExportType}: {CreatedCount} created, {UpdatedCount} updated.",
                exportType,
                createdCount,
                updatedCount);
        }

        /// <summary>
        /// Upserts by the ExternalCode column and saves the whole batch once at the end, so one
        /// failing row leaves the entire batch unsaved.
        /// </summary>
        public async Task UpsertDtosByExternalCode<TDto, TEntity>(
                                string exportType,
                                Func<TDto, object[]> keySelector,
                                List<TDto> dtos) where TEntity : class
        {
            foreach (var dto in dtos)
            {
                object[] keyValues = keySelector(dto);

                if (keyValues == null || keyValues.Length == 0 || keyValues[0] == null)
                {
                    _logger.LogWarning("Skipping {ExportType} because ExternalCode is null", exportType);
                    continue;
                }

                string externalCode = keyValues[0].ToString();

                // Query the matching local row by its external code.
                var entity = await FindEntityByExternalCode<TEntity>(externalCode);

                // The row found by the query is tracked, so for updates mapping alone marks it as
                // modified.
                bool isNew = entity == null;
                Dictionary<string, object> primaryKeyValues = null;

                if (!isNew)
                {
                    // The key values are read before mapping so that the DTO cannot change the
                    // identity of a tracked row.
                    primaryKeyValues = GetPrimaryKeyValues(entity);
                }

                if (entity == null)
                {
                    entity = Activator.CreateInstance<TEntity>();
                }

                // Existing record: the primary key is restored after mapping.
                // New record: the primary key is reset so the database assigns it.
                _mapper.Map(dto, entity);

                if (isNew)
                {
                    // Preflight duplicate check: never create a second row for the same external code.
                    bool duplicateExists = await _context.Set<TEntity>()
                        .AnyAsync(x => EF.Property<string>(x, "ExternalCode") == externalCode)
                        || _context.ChangeTracker.Entries<TEntity>().Any(e => e.State == EntityState.Added && Equals(e.Property("ExternalCode").CurrentValue, externalCode));

                    // A row with this code in the database, or added earlier in this batch, is not
                    // inserted again. The DTO is skipped, but the entity already mapped stays
                    // untracked.
                    if (duplicateExists)
                    {
                        _logger.LogWarning("Skipping {ExportType} because SQL record with ExternalCode {ExternalCode} already exists", exportType, externalCode);
                        continue;
                    }

                    ResetPrimaryKey(entity);
                    _context.Set<TEntity>().Add(entity);
                }
                else if (primaryKeyValues != null)
                {
                    // Writes back the key values saved before mapping, so the update targets the
                    // original row.
                    RestorePrimaryKeyValues(entity, primaryKeyValues);
                }

                NormalizeEmptyByteArrays(entity);
            }

            // Counted before the save, for the same reason as in LogAndSaveChangesAsync. The
            // counts cover every tracked TEntity, not only those from this batch.
            int addedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
            int updatedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);

            // Save once after the batch
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "{ExportType}: processed {ProcessedCount} DTOs, {AddedCount} added, {UpdatedCount} updated.",
                exportType,
                dtos.Count,
                addedCount,
                updatedCount);
        }

        /// <summary>
        /// EF.Property lets the query name the column as a string, so TEntity must have a string
        /// property or column called ExternalCode. Returns the first match, or null when none
        /// exists.
        /// </summary>
        private async Task<TEntity> FindEntityByExternalCode<TEntity>(string externalCode) where TEntity : class
        {
            var query = _context.Set<TEntity>().AsQueryable();
            query = query.Where(x => EF.Property<string>(x, "ExternalCode") == externalCode);
            return await query.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Supports only single-column keys. The value is converted to the key's underlying type,
        /// so for example a boxed long becomes an int. A null value throws for value-type keys.
        /// </summary>
        private void SetPrimaryKeyValue<TEntity>(TEntity entity, object value)
        where TEntity : class
        {
            var entityType = _context.Model.FindEntityType(typeof(TEntity));

            if (entityType == null)
            {
                throw new InvalidOperationException($"Entity type {typeof(TEntity).Name} not found.");
            }

            var primaryKey = entityType.FindPrimaryKey();

            if (primaryKey == null)
            {
                throw new InvalidOperationException($"Primary key not found for {typeof(TEntity).Name}.");
            }

            if (primaryKey.Properties.Count != 1)
            {
                throw new InvalidOperationException("Composite primary keys are not supported.");
            }

            var pkProperty = primaryKey.Properties[0];

            var prop = typeof(TEntity).GetProperty(pkProperty.Name);

            if (prop == null)
            {
                throw new InvalidOperationException($"Property {pkProperty.Name} not found.");
            }

            var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

            prop.SetValue(entity, Convert.ChangeType(value, targetType));
        }

        /// <summary>
        /// The key is stored as a string in ExportData, so it is converted back before FindAsync:
        /// "42" becomes the int 42 for an int key. A string that does not parse throws
        /// FormatException.
        /// </summary>
        private async Task<TEntity> FindEntityByPrimaryKey<TEntity>(string keyValue)
            where TEntity : class
        {
            var entityType = _context.Model.FindEntityType(typeof(TEntity));
            var primaryKey = entityType.FindPrimaryKey();

            if (primaryKey.Properties.Count != 1)
            {
                throw new InvalidOperationException($"Composite primary key is not supported for {typeof(TEntity).Name}.");
            }

            var pkClrType = primaryKey.Properties[0].ClrType;
            var underlyingType = Nullable.GetUnderlyingType(pkClrType) ?? pkClrType;

            object convertedKey = Convert.ChangeType(keyValue, underlyingType);

            return await _context.Set<TEntity>().FindAsync(convertedKey);
        }

        /// <summary>
        /// Sets every key property to its default: 0 for int, null for nullable or reference types.
        /// EF treats such a key as unset, so a store-generated key is assigned on insert. Key
        /// properties with no CLR property on TEntity are skipped.
        /// </summary>
        private void ResetPrimaryKey<TEntity>(TEntity entity) where TEntity : class
        {
            var entityType = _context.Model.FindEntityType(typeof(TEntity));

            if (entityType == null)
            {
                throw new InvalidOperationException($"Entity type {typeof(TEntity).Name} not found in EF model.");
            }

            var primaryKey = entityType.FindPrimaryKey();

            if (primaryKey == null)
            {
                throw new InvalidOperationException($"Primary key not found for {typeof(TEntity).Name}.");
            }

            foreach (var pkProperty in primaryKey.Properties)
            {
                var prop = typeof(TEntity).GetProperty(pkProperty.Name);

                if (prop == null) continue;

                // For a nullable value type, CreateInstance returns null, which is that type's
                // default.
                object defaultValue = prop.PropertyType.IsValueType ? Activator.CreateInstance(prop.PropertyType) : null;

                prop.SetValue(entity, defaultValue);
            }
        }

        /// <summary>
        /// Reads the single key through the runtime type of the entity. It returns null when no CLR
        /// property of that name exists, and the caller then calls ToString on that result.
        /// </summary>
        private object GetPrimaryKeyValue<TEntity>(TEntity entity) where TEntity : class
        {
            var entityType = _context.Model.FindEntityType(typeof(TEntity));

            if (entityType == null)
            {
                throw new InvalidOperationException($"Entity type {typeof(TEntity).Name} not found in EF model.");
            }

            var primaryKey = entityType.FindPrimaryKey();

            if (primaryKey == null)
            {
                throw new InvalidOperationException($"Primary key not found for {typeof(TEntity).Name}.");
            }

            if (primaryKey.Properties.Count != 1)
            {
                throw new InvalidOperationException($"Composite primary key is not supported for {typeof(TEntity).Name}.");
            }

            var pkProperty = primaryKey.Properties[0];

            var prop = entity.GetType().GetProperty(pkProperty.Name);

            return prop?.GetValue(entity);
        }

        /// <summary>
        /// Upserts by one named column, queried through EF.Property. An empty or null list returns
        /// after a log line, and the single save runs only after all DTOs have been mapped.
        /// </summary>
        public async Task UpsertDtosByKeyColumn<TDto, TEntity>(
                                        string tableName,
                                        string keyColumn,
                                        Func<TDto, object?> keyValueSelector,
                                        List<TDto> dtos) where TEntity : class

        {
            if (dtos == null || dtos.Count == 0)
            {
                _logger.LogInformation("{TableName}: no DTOs received.", tableName);
                return;
            }

            int createdCount = 0;
            int updatedCount = 0;

            foreach (var dto in dtos)
            {
                object? keyValue = keyValueSelector(dto);

                if (keyValue == null)
                {
                    _logger.LogWarning("Skipping {TableName} DTO because business key is null.", tableName);
                    continue;
                }

                // The query sees only saved rows, so a row added earlier in the same call is not
                // matched by a later DTO with the same key.
                TEntity? entity = await _context.Set<TEntity>()
                    .AsQueryable()
                    .Where(x => EF.Property<object>(x, keyColumn) == keyValue)
                    .FirstOrDefaultAsync();

                if (entity == null)
                {
                    entity = Activator.CreateInstance<TEntity>();
                }

                _mapper.Map(dto, entity);

                // A freshly created entity is Detached, so it is added and counted as created;
                // every other state is counted as updated, even when mapping changed nothing.
                if (_context.Entry(entity).State == EntityState.Detached)
                {
                    _context.Add(entity);
                    createdCount++;
                }
                else
                {
                    updatedCount++;
                }

                NormalizeEmptyByteArrays(entity);
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "{TableName}: {Created} created, {Updated} updated",
                tableName,
                createdCount,
                updatedCount);
        }

        /// <summary>
        /// Upserts by an arbitrary set of key columns named in entityKeyPropertyNames, whose order
        /// must match the values that keySelector returns.
        /// </summary>
        public async Task UpsertDtosByCompositeKey<TDto, TEntity>(
                                        string tableName,
                                        Func<TDto, object[]> keySelector,
                                        string[] entityKeyPropertyNames,
                                        bool useIdentityInsert,
                                        List<TDto> dtos) where TEntity : class
        {
            if (dtos == null || dtos.Count == 0)
            {
                _logger.LogInformation("{TableName}: no DTOs received.", tableName);
                return;
            }

            if (entityKeyPropertyNames == null || entityKeyPropertyNames.Length == 0)
            {
                throw new InvalidOperationException($"No composite key columns were configured for {tableName}.");
            }

            var dbSet = _context.Set<TEntity>();
            int skippedCount = 0;

            foreach (var dto in dtos)
            {
                object[] keyValues = keySelector(dto);

                // The values must match the names one for one: with names ["StoreId","ItemId"],
                // the values [1, null] or [1] skip the DTO and count it as skipped.
                if (keyValues == null ||
                    keyValues.Length != entityKeyPropertyNames.Length ||
                    keyValues.Any(value => value == null))
                {
                    skippedCount++;
                    _logger.LogWarning("Skipping {TableName} because composite key values are missing or incomplete.", tableName);
                    continue;
                }

                TEntity? entity = await FindEntityByCompositeKey<TEntity>(entityKeyPropertyNames, keyValues);
                bool isNew = entity == null;
                Dictionary<string, object>? primaryKeyValues = null;

                // Preserve the primary key of an existing row and restore it after mapping,
                // so the tracked row is updated instead of a duplicate being inserted.
                if (!isNew)
                {
                    primaryKeyValues = GetPrimaryKeyValues(entity);
                }

                if (entity == null)
                {
                    entity = Activator.CreateInstance<TEntity>();
                }

                _mapper.Map(dto, entity);

                // Assign the composite key values explicitly after mapping.
                SetEntityPropertyValues(entity, entityKeyPropertyNames, keyValues);

                if (isNew)
                {
                    // Reset the primary key unless identity insert is used.
                    if (!useIdentityInsert)
                    {
                        ResetPrimaryKey(entity);
                    }

                    dbSet.Add(entity);
                }
                else
                {
                    RestorePrimaryKeyValues(entity, primaryKeyValues);
                }

                NormalizeEmptyByteArrays(entity);
            }

            // Counted before the save, which resets entry states. The later tracker Clear on the
            // identity path does not affect these numbers.
            int addedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
            int updatedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);

            if (!useIdentityInsert)
            {
                await _context.SaveChangesAsync();
            }
            else
            {
                // Same session-scoped identity insert as in UpsertDtos: one open connection, with
                // the setting turned off and the tracker cleared in finally.
                await _context.Database.OpenConnectionAsync();

                try
                {
                    await _context.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT dbo.[{tableName?.Replace("]", "]]")}] ON");
                    await _context.SaveChangesAsync();
                }
                finally
                {
                    await _context.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT dbo.[{tableName?.Replace("]", "]]")}] OFF");
                    await _context.Database.CloseConnectionAsync();
                    _context.ChangeTracker.Clear();
                }
            }

            _logger.LogInformation(
                "Saved changes for {TableName}: {AddedCount} added, {UpdatedCount} updated, {SkippedCount} skipped",
                tableName,
                addedCount,
                updatedCount,
                skippedCount);
        }
    }
}
