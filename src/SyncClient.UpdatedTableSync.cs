/*
 * Pulls tables from a remote web API into the local EF Core context, each run only when its
 * lowercased name is a key of updatedTableNames, and records the sync time afterwards. Each public
 * SyncUpdated* wrapper checks that dictionary, may empty the table first, then calls a SyncIn*
 * method. That method downloads DTOs with client, filtered by storeId and cashRegister. It then
 * rewrites DTO foreign keys from external codes to local primary keys and upserts them. Only when
 * the SyncIn* method returns true does MarkTableAsUpdated copy the dictionary's timestamp into the
 * TableUpdates row, so a failed table stays pending and is retried on a later run.
 */
using AutoMapper;
using Dtos;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Threading.Tasks;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Composite-key wrapper. It runs only when the table is listed in updatedTableNames, and
        /// it never throws, because every error ends in the outer catch and is only logged.
        /// </summary>
        public async Task SyncUpdatedTableByCompositeKey<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, string[] entityKeyPropertyNames, bool useIdentityInsert = false, bool deleteTableBeforeInsert = false) where TEntity : class
        {
            try
            {
                // The lowercased name is used only for the updatedTableNames checks and marking;
                // the original casing is still passed on, because it forms the request URL.
                var normalizedTableName = tableName.ToLower();

                if (IsTableUpdated(normalizedTableName))
                {
                    if (deleteTableBeforeInsert)
                    {
                        // The table is emptied before the download starts. If the download then
                        // fails, the table stays empty and unmarked until a later run succeeds.
                        await DeleteTable<TEntity>();
                    }

                    // SyncInByCompositeKey catches its own errors and returns false on one; the
                    // table is then left unmarked, so the next run retries it.
                    if (await SyncInByCompositeKey<TDto, TEntity>(tableName, keySelector, entityKeyPropertyNames, useIdentityInsert))
                    {
                        await MarkTableAsUpdated(normalizedTableName);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch also covers failures in DeleteTable and MarkTableAsUpdated, which are
                // not guarded anywhere else.
                _logger.LogError($"Error with exception: {ex}");
            }
        }
        /// <summary>
        /// External-id wrapper. It has no option to delete the table, so existing rows are kept and
        /// matched by UpsertDtosByExternalCode.
        /// </summary>
        public async Task SyncUpdatedTableByExternalId<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool prependHashToCode = false) where TEntity : class
        {
            try
            {
                var normalizedTableName = tableName.ToLower();

                if (IsTableUpdated(normalizedTableName))
                {
                    // SyncInByExternalId also catches its own errors and returns false on one, so a
                    // failed sync leaves the timestamp where it was.
                    if (await SyncInByExternalId<TDto, TEntity>(tableName, keySelector, prependHashToCode))
                    {
                        await MarkTableAsUpdated(normalizedTableName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }
        /// <summary>
        /// Syncs a parent table and a child table as a pair. One listed table is enough to reload
        /// both, and the pair is marked only if both downloads succeed.
        /// </summary>
        public async Task SyncUpdatedDependentTables<TParentDto, TParentEntity, TChildDto, TChildEntity>(string parentTableName, string childTableName, Func<TParentDto, object[]> parentKeySelector, Func<TChildDto, object[]> childKeySelector, bool parentUseIdentityInsert = false, bool childUseIdentityInsert = false, bool deleteTablesBeforeInsert = true) where TParentEntity : class where TChildEntity : class
        {
            try
            {
                var normalizedParentTableName = parentTableName.ToLower();
                var normalizedChildTableName = childTableName.ToLower();
                // The flag is true when the configured SyncWebApiEndpoint equals one fixed
                // address. In that case the updatedTableNames gate is skipped and neither table is
                // marked afterwards.
                var isTellatroEndpoint = _configuration["SyncWebApiEndpoint"] == "https://203.0.113.10:5001/api/";

                // The early return needs both tables to be unlisted. If either the parent or the
                // child is listed, both are deleted and downloaded again.
                if (!isTellatroEndpoint && !IsTableUpdated(normalizedParentTableName) && !IsTableUpdated(normalizedChildTableName))
                {
                    return;
                }

                if (deleteTablesBeforeInsert)
                {
                    // Child rows are removed before parent rows, so rows that may reference a
                    // parent are gone before that parent is deleted.
                    await DeleteTable<TChildEntity>();
                    await DeleteTable<TParentEntity>();
                }

                // The parent is downloaded first. ReplaceDtoExternalKeysWithInternalKeys looks up
                // internal keys in the local database, so child DTOs can only resolve parent codes
                // once the parent rows exist.
                var parentSynced = await SyncIn<TParentDto, TParentEntity>(parentTableName, parentKeySelector, parentUseIdentityInsert);
                // The child sync runs even when the parent sync returned false. SyncIn catches its
                // own errors, so this line is always reached.
                var childSynced = await SyncIn<TChildDto, TChildEntity>(childTableName, childKeySelector, childUseIdentityInsert);

                // Mark only after both parent and child synced without error.
                if (!isTellatroEndpoint && parentSynced && childSynced)
                {
                    // Each table is marked separately. A table that was reloaded only because its
                    // partner was listed has no timestamp in the dictionary to record.
                    if (IsTableUpdated(normalizedParentTableName))
                    {
                        await MarkTableAsUpdated(normalizedParentTableName);
                    }

                    if (IsTableUpdated(normalizedChildTableName))
                    {
                        await MarkTableAsUpdated(normalizedChildTableName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error syncing dependent tables {parentTableName} and {childTableName}: {ex}");
            }
        }
        /// <summary>
        /// Batched wrapper. Under the endpoint flag it always deletes (if asked) and syncs, then
        /// ignores the result and never marks the table. Otherwise it behaves like the other
        /// wrappers.
        /// </summary>
        public async Task SyncUpdatedTableBatched<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false, bool deleteTableBeforeInsert = false) where TEntity : class
        {
            try
            {
                var normalizedTableName = tableName.ToLower();
                var isTellatroEndpoint = _configuration["SyncWebApiEndpoint"] == "https://203.0.113.10:5001/api/";

                if (isTellatroEndpoint)
                {
                    if (deleteTableBeforeInsert)
                    {
                        await DeleteTable<TEntity>();
                    }

                    await SyncInBatched<TDto, TEntity>(tableName, keySelector, useIdentityInsert);
                }
                else if (IsTableUpdated(normalizedTableName))
                {
                    if (deleteTableBeforeInsert)
                    {
                        await DeleteTable<TEntity>();
                    }

                    if (await SyncInBatched<TDto, TEntity>(tableName, keySelector, useIdentityInsert))
                    {
                        await MarkTableAsUpdated(normalizedTableName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }
        /// <summary>
        /// Loads every row of TEntity into memory, then removes them all through change tracking.
        /// SaveChangesAsync is skipped when the table is already empty.
        /// </summary>
        private async Task DeleteTable<TEntity>() where TEntity : class
        {
            List<TEntity> dataEntities = await _context.Set<TEntity>().ToListAsync();

            if (dataEntities.Any())
            {
                _context.Set<TEntity>().RemoveRange(dataEntities);
                await _context.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Looks up the key exactly as given, which is why callers lowercase the name first.
        /// </summary>
        public bool IsTableUpdated(string tableName)
        {
            if (updatedTableNames.ContainsKey(tableName))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes an information entry through structured logging, with the group name as the
        /// GroupName placeholder.
        /// </summary>
        private void LogSmallTableGroupStart(string groupName)
        {
            _logger.LogInformation("Starting small table sync group {GroupName}", groupName);
        }
        /// <summary>
        /// Writes a warning through structured logging. The four arguments fill the placeholders in
        /// the order group, table, download order, message.
        /// </summary>
        private void LogSmallTableReview(string groupName, string tableName, string downloadOrder, string message)
        {
            _logger.LogWarning("Small table sync {GroupName}: review {TableName} (DownloadOrder {DownloadOrder}): {Message}",
                groupName,
                tableName,
                downloadOrder,
                message);
        }
        /// <summary>
        /// Does nothing for a table missing from updatedTableNames. Otherwise it writes the
        /// dictionary value for that table to the matching TableUpdates row, creating the row if
        /// needed, and saves.
        /// </summary>
        public async Task MarkTableAsUpdated(string tableName)
        {
            if (!updatedTableNames.TryGetValue(tableName, out var lastUpdateTime))
            {
                return;
            }

            // The stored name takes its casing from the dictionary key, not from the argument.
            // TryGetValue has already found a key, so First always finds a match here.
            var canonicalTableName = updatedTableNames.Keys.First(x => string.Equals(x, tableName, StringComparison.OrdinalIgnoreCase));
            var normalizedTableName = canonicalTableName.ToLower();
            // Matching is case-insensitive on both sides, so an existing row whose name differs in
            // casing is updated rather than duplicated.
            var tableUpdate = await _context.TableUpdates.FirstOrDefaultAsync(x => x.TableName.ToLower() == normalizedTableName);

            if (tableUpdate == null)
            {
                // A new row takes DownloadOrder from the SmallTables definition with the same
                // name, or null when the table is not defined there.
                var tableDefinition = TableUpdateSyncDefinitions.SmallTables
                    .FirstOrDefault(x => string.Equals(x.TableName, canonicalTableName, StringComparison.OrdinalIgnoreCase));

                tableUpdate = _context.Add(new Entities.Entities.TableUpdate
                {
                    TableName = canonicalTableName,
                    LastUpdateTime = TableUpdateSyncDefinitions.DefaultLastUpdateTime,
                    DownloadOrder = tableDefinition?.DownloadOrder
                }).Entity;
            }

            // This overwrites the DefaultLastUpdateTime placed in a newly created row, so the
            // saved row always carries the dictionary timestamp.
            tableUpdate.LastUpdateTime = lastUpdateTime;
            await _context.SaveChangesAsync();
        }
        /// <summary>
        /// Errors are logged and caught; the result tells whether the table was synced.
        /// </summary>
        public async Task<bool> SyncIn<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false) where TEntity : class
        {
            // Any failure in the start log, the download, the key rewrite or the upsert skips
            // straight to the catch, and the method returns false.
            try
            {
                // Write application log for start of operation
                await WriteApplicationLogAsync("SyncIn", tableName, $"Starting SyncIn for {tableName}.", true);

                _logger.LogInformation("Getting " + tableName);
                var dtos = new List<TDto>();

                // The comparison is exact and case-sensitive. Only "Causes" is filtered by a fixed
                // language parameter; every other table is filtered by storeId and cashRegister.
                if (tableName == "Causes")
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>($"{tableName}?storeCountryLanguageId=ITA");
                }
                else
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>($"{tableName}?storeId={storeId}&cashRegister={cashRegister}");
                }

                CheckDtos(dtos, tableName);

                // Keys must be rewritten before the upsert, so rows are stored with local ids
                // instead of the external codes the API sends.
                await ReplaceDtoExternalKeysWithInternalKeys<TDto, TEntity>(dtos);

                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);
                return true;
            }
            catch (Exception e)
            {
                // The same exception is logged twice, once at information level and once at error
                // level.
                _logger.LogInformation(e, "Error downloading " + tableName);
                _logger.LogError(e, "Error downloading " + tableName);

                // Write application log for error
                try
                {
                    // Writing the error entry is wrapped in its own try. A failure there, for
                    // example when SaveChangesAsync itself is what broke, is logged and cannot
                    // escape the method.
                    await WriteApplicationLogAsync("SyncIn", tableName, $"Error during SyncIn for {tableName}: {e.Message}", false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for " + tableName);
                }

                return false;
            }
        }
        /// <summary>
        /// Saves one ApplicationLog row at once. Callers pass the sync method's name as operationId
        /// and the table name as applicationLogType. SaveChangesAsync also commits any other
        /// pending changes tracked by the same context.
        /// </summary>
        private async Task WriteApplicationLogAsync(string operationId, string applicationLogType, string text, bool isOk = true)
        {
            // Ensure Text is within a reasonable length   
            if (text.Length > 1000)
            {
                // Text is cut to its first 1000 characters, so a 1500-character message keeps
                // characters 0 through 999.
                text = text.Substring(0, 1000);
            }

            // ServerTime and LocalTime both take the local clock, DateTime.Now.
            var log = new ApplicationLog
            {
                StoreId = storeId,
                CashRegister = cashRegister,
                OperationId = operationId,
                ApplicationLogType = applicationLogType,
                ServerTime = DateTime.Now,
                LocalTime = DateTime.Now,
                Text = text,
                IsOk = isOk
            };

            _context.ApplicationLogs.Add(log);
            await _context.SaveChangesAsync();
        }
        /// <summary>
        /// Like SyncIn, but the DTOs are matched by external code against the entity's primary key,
        /// and a success entry is written to ApplicationLogs as well.
        /// </summary>
        public async Task<bool> SyncInByExternalId<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool prependHashToCode = false) where TEntity : class
        {
            try
            {
                _logger.LogInformation("Getting " + tableName);
                var dtos = new List<TDto>();

                if (tableName == "Causes")
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>($"{tableName}?storeCountryLanguageId=ITA");
                }
                else
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>($"{tableName}?storeId={storeId}&cashRegister={cashRegister}");
                }

                CheckDtos(dtos, tableName);

                var primaryKeyName = GetPrimaryKeyName<TEntity>();

                // With prependHashToCode set, the key rewrite also prefixes each DTO's Code with
                // '#'.
                await ReplaceDtoExternalKeysWithInternalKeys<TDto, TEntity>(dtos, prependHashToCode);

                await UpsertDtosByExternalCode<TDto, TEntity>(primaryKeyName, keySelector, dtos);


                // Write application log for successful sync  
                await WriteApplicationLogAsync("SyncInByExternalId", tableName, $"SyncIn for {tableName} completed successfully. DTOs processed: {dtos.Count}.", true);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error downloading " + tableName);

                // Write application log for error  
                try
                {
                    // The entry keeps only the innermost exception message, which usually names
                    // the real cause rather than a wrapper.
                    await WriteApplicationLogAsync("SyncInByExternalId", tableName, $"Error during SyncIn for {tableName}: {GetExceptionMessage(e)}", false);
                }
                catch (Exception logEx)
                {
                    _logger.LogError(logEx, "Error writing ApplicationLog for " + tableName);
                }

                return false;
            }
        }
        /// <summary>
        /// Follows InnerException links down to the deepest one. For an exception with an inner
        /// exception that itself has one, the result is the third exception's message.
        /// </summary>
        private static string GetExceptionMessage(Exception exception)
        {
            var currentException = exception;

            while (currentException.InnerException != null)
            {
                currentException = currentException.InnerException;
            }

            return currentException.Message;
        }
        /// <summary>
        /// Same download and key rewrite as SyncIn, but it writes no ApplicationLog entries;
        /// failures are only logged and return false.
        /// </summary>
        public async Task<bool> SyncInByCompositeKey<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, string[] entityKeyPropertyNames, bool useIdentityInsert = false) where TEntity : class
        {
            try
            {
                _logger.LogInformation("Getting " + tableName);
                var dtos = new List<TDto>();

                if (tableName == "Causes")
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>($"{tableName}?storeCountryLanguageId=ITA");
                }
                else
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>($"{tableName}?storeId={storeId}&cashRegister={cashRegister}");
                }

                CheckDtos(dtos, tableName);

                await ReplaceDtoExternalKeysWithInternalKeys<TDto, TEntity>(dtos);

                await UpsertDtosByCompositeKey<TDto, TEntity>(tableName, keySelector, entityKeyPropertyNames, useIdentityInsert, dtos);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error downloading " + tableName);
                return false;
            }
        }
        /// <summary>
        /// Turns DTO foreign-key values that hold another table's external code into that table's
        /// local primary key, looking each code up once. It then clears ExternalCode, sets
        /// ExternalSource, and may prefix Code.
        /// </summary>
        private async Task ReplaceDtoExternalKeysWithInternalKeys<TDto, TEntity>(List<TDto> dtos, bool prependHashToCode = false, bool ignorePrimaryKey = true) where TEntity : class
        {
            // With a null or empty list nothing is changed, including ExternalCode, ExternalSource
            // and Code.
            if (dtos == null || dtos.Count == 0)
            {
                return;
            }

            var dtoType = typeof(TDto);
            var primaryKeyPropertyName = GetPrimaryKeyName<TEntity>();

            // Candidate properties are public, readable and writable, end in "Id", and have a
            // supported key type. When ignorePrimaryKey is true, the DTO's own key, matched to the
            // TEntity key name ignoring case, is left out.
            var foreignKeyProperties = dtoType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(property => property.CanRead &&
                                   property.CanWrite &&
                                   (!ignorePrimaryKey || !property.Name.Equals(primaryKeyPropertyName, StringComparison.OrdinalIgnoreCase)) &&
                                   property.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) &&
                                   IsSupportedKeyType(property.PropertyType))
                .ToArray();

            var externalCodeProperty = dtoType.GetProperty("ExternalCode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            var externalSourceProperty = dtoType.GetProperty("ExternalSource", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            // codeProperty stays null unless prependHashToCode is set, and that turns off the '#'
            // step further down.
            var codeProperty = prependHashToCode ? dtoType.GetProperty("Code", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase) : null;

            // Maps each single-column primary-key name to an entity type that has an ExternalCode
            // property. If several entity types share a key name, the first one in model order
            // wins, because of group.First().
            var entityTypeMappings = _context.Model.GetEntityTypes()
                .Select(entityType => new
                {
                    EntityType = entityType,
                    PrimaryKey = entityType.FindPrimaryKey()
                })
                .Where(x => x.PrimaryKey != null && x.PrimaryKey.Properties.Count == 1 && x.EntityType.FindProperty("ExternalCode") != null)
                .GroupBy(x => x.PrimaryKey.Properties[0].Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var propertyMappings = new List<DtoForeignKeyMapping>(foreignKeyProperties.Length);

            foreach (var foreignKeyProperty in foreignKeyProperties)
            {
                // An override wins over the name match. If the overridden type is not in the
                // model, lacks a single-column key or lacks ExternalCode, the property is skipped
                // without falling back to the name match.
                if (ForeignKeyEntityOverrides.TryGetValue(foreignKeyProperty.Name, out var overriddenEntityClrType))
                {
                    var overriddenEntityType = _context.Model.FindEntityType(overriddenEntityClrType);
                    var overriddenPrimaryKey = overriddenEntityType?.FindPrimaryKey();

                    if (overriddenEntityType != null &&
                        overriddenPrimaryKey != null &&
                        overriddenPrimaryKey.Properties.Count == 1 &&
                        overriddenEntityType.FindProperty("ExternalCode") != null)
                    {
                        propertyMappings.Add(new DtoForeignKeyMapping
                        {
                            DtoProperty = foreignKeyProperty,
                            EntityType = overriddenEntityType.ClrType,
                            PrimaryKeyPropertyName = overriddenPrimaryKey.Properties[0].Name
                        });
                    }

                    continue;
                }

                // A DTO property such as CategoryId is mapped only if some qualifying entity's key
                // is named CategoryId, ignoring case. Any other "Id" property is left untouched.
                if (!entityTypeMappings.TryGetValue(foreignKeyProperty.Name, out var entityTypeMapping))
                {
                    continue;
                }

                propertyMappings.Add(new DtoForeignKeyMapping
                {
                    DtoProperty = foreignKeyProperty,
                    EntityType = entityTypeMapping.EntityType.ClrType,
                    PrimaryKeyPropertyName = entityTypeMapping.PrimaryKey.Properties[0].Name
                });
            }

            foreach (var propertyMapping in propertyMappings)
            {
                // The ordinal set removes repeats, so a code that appears in 500 DTOs is sent to
                // the lookup only once.
                var externalCodes = new HashSet<string>(StringComparer.Ordinal);

                foreach (var dto in dtos)
                {
                    var foreignKeyValue = propertyMapping.DtoProperty.GetValue(dto);
                    if (foreignKeyValue == null)
                    {
                        continue;
                    }

                    var externalCode = foreignKeyValue.ToString();
                    if (!string.IsNullOrWhiteSpace(externalCode))
                    {
                        externalCodes.Add(externalCode);
                    }
                }

                if (externalCodes.Count == 0)
                {
                    // An empty dictionary stands in for the lookup, so the TryGetValue below never
                    // runs against null.
                    propertyMapping.InternalKeysByExternalCode = new Dictionary<string, object>(StringComparer.Ordinal);
                    continue;
                }

                // One database lookup per mapped property fetches internal keys for all collected
                // codes at once.
                propertyMapping.InternalKeysByExternalCode = await FindInternalKeysByExternalCodes(
                    propertyMapping.EntityType,
                    propertyMapping.PrimaryKeyPropertyName,
                    externalCodes.ToList());
            }

            foreach (var dto in dtos)
            {
                foreach (var propertyMapping in propertyMappings)
                {
                    var foreignKeyValue = propertyMapping.DtoProperty.GetValue(dto);
                    if (foreignKeyValue == null)
                    {
                        continue;
                    }

                    var externalCode = foreignKeyValue.ToString();
                    if (string.IsNullOrWhiteSpace(externalCode))
                    {
                        continue;
                    }

                    // A code with no local match keeps its original external value in the DTO.
                    if (!propertyMapping.InternalKeysByExternalCode.TryGetValue(externalCode, out var internalKeyValue))
                    {
                        continue;
                    }

                    // The key is converted to the DTO property's type first, because
                    // PropertyInfo.SetValue throws when the value's type does not match.
                    var convertedInternalKeyValue = ConvertInternalKeyValue(internalKeyValue, propertyMapping.DtoProperty.PropertyType);
                    propertyMapping.DtoProperty.SetValue(dto, convertedInternalKeyValue);
                }

                if (externalCodeProperty != null &&
                    externalCodeProperty.CanWrite &&
                    externalCodeProperty.PropertyType != null &&
                    externalCodeProperty.PropertyType == typeof(string))
                {
                    // ExternalCode is set to null only after every foreign key has been resolved,
                    // and only when the property is a writable string.
                    externalCodeProperty.SetValue(dto, null);
                }

                if (externalSourceProperty != null &&
                    externalSourceProperty.CanWrite &&
                    externalSourceProperty.PropertyType != null &&
                    externalSourceProperty.PropertyType == typeof(string))
                {
                    // Every processed DTO gets the same fixed ExternalSource string.
                    externalSourceProperty.SetValue(dto, "THN");
                }

                if (codeProperty != null && codeProperty.CanRead && codeProperty.CanWrite && codeProperty.PropertyType == typeof(string))
                {
                    var codeValue = codeProperty.GetValue(dto) as string;

                    // Blank codes and codes that already start with '#' are left as they are, so
                    // "A12" becomes "#A12" while "#A12" stays unchanged.
                    if (!string.IsNullOrWhiteSpace(codeValue) && codeValue[0] != '#')
                    {
                        codeProperty.SetValue(dto, "#" + codeValue);
                    }
                }
            }
        }
    }
}
