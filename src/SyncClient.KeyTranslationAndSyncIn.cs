/*
 * Pulls lists of DTOs from the HTTP API held in `client` and writes them into the EF Core context
 * `_context`, and translates DTO key values between database primary keys and the `ExternalCode`
 * column of related entities. `SyncIn` fetches a table, runs `CheckDtos`, can rewrite a parent key
 * through the `ExportData` table, and then either upserts or inserts with export data.
 * `SyncInBatched` and `SyncInBigModifyTime` fetch through `GetBigDtos` and upsert; the latter asks
 * only for rows changed after the newest local modify time. `SyncIfEmptyTable`, `SyncInIfEmpty`
 * and `InsertDtosIfEmpty` fill a table only while it has no rows, and check again inside a
 * transaction. `ReplaceDtoInternalKeysWithExternalKeys` finds the key-like DTO properties, runs
 * one batched lookup per property through reflection-invoked generic queries, and then overwrites
 * each value with the matching `ExternalCode`.
 */
using AutoMapper;
using Dtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using Entities;
using Entities.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Reflection;
using System.Threading.Tasks;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Replaces each DTO reference value, which holds an internal primary key, with the
        /// `ExternalCode` of the row it points to. It works in three passes: choose the mapped
        /// properties, query once per property for all distinct keys, then rewrite every DTO. For
        /// example, `CategoryId` = 7 with Category row 7 having `ExternalCode` "42" becomes 42 when
        /// the property is an int. A value is left unchanged when no row matches, when the code is
        /// blank, or when the code cannot be converted to the property type; only the last of these
        /// is logged.
        /// </summary>
        private async Task ReplaceDtoInternalKeysWithExternalKeys<TDto, TEntity>(List<TDto> dtos) where TEntity : class
        {
            // A null or empty list returns before any model or database work.
            if (dtos == null || dtos.Count == 0)
            {
                return;
            }

            var dtoType = typeof(TDto);
            // Throws when `TEntity` has no primary key in the model. The DTO's own key is excluded
            // below so that only references to other rows are rewritten.
            var primaryKeyPropertyName = GetPrimaryKeyName<TEntity>();
            // Candidates are public instance properties that can be both read and written, whose
            // name ends in "Id" (any case), that are not the DTO's own key, and whose type is int,
            // long, short, Guid or string, nullable or not. For example, `CustomerId` of type int?
            // qualifies, while `Code` does not.
            var dtoForeignKeyProperties = dtoType
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property =>
                    property.CanRead &&
                    property.CanWrite &&
                    !property.Name.Equals(primaryKeyPropertyName, StringComparison.OrdinalIgnoreCase) &&
                    property.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) &&
                    IsSupportedKeyType(property.PropertyType))
                .ToArray();

            // Build a map of PropertyName -> EntityPrimaryKey property to know which entity type we should query
            var entityMetadata = _context.Model
                .GetEntityTypes()
                .Select(entityType => new
                {
                    EntityType = entityType,
                    PrimaryKey = entityType.FindPrimaryKey()
                })
                .Where(x => x.PrimaryKey != null && x.PrimaryKey.Properties.Count == 1 && x.EntityType.FindProperty("ExternalCode") != null)
                .GroupBy(x => x.PrimaryKey.Properties[0].Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // `entityMetadata` is keyed by the single primary-key column name, ignoring case, and
            // holds only entities that have `ExternalCode`. When several entities share a key name
            // such as a plain `Id`, only the first one found is kept, so the fallback reaches an
            // entity only through a key name that is unique.
            var propertyMappings = new List<DtoForeignKeyMapping>(dtoForeignKeyProperties.Length);
            // Each candidate yields at most one mapping. A property with no override and no
            // matching key name gets no mapping and keeps its value.
            foreach (var dtoProperty in dtoForeignKeyProperties)
            {
                // If DTO property name maps to a specific entity type that doesn't follow
                // the Id->primary key convention, use the provided mapping first.
                if (ForeignKeyEntityOverrides.TryGetValue(dtoProperty.Name, out var overrideEntityType))
                {
                    // An override whose type is not in the model, has no key or a composite key,
                    // or lacks `ExternalCode` is dropped. Because of the else-if, it then gets no
                    // name-based fallback either.
                    var overrideEntityTypeMetadata = _context.Model.FindEntityType(overrideEntityType);
                    var overridePrimaryKey = overrideEntityTypeMetadata?.FindPrimaryKey();
                    if (overrideEntityTypeMetadata != null &&
                        overridePrimaryKey != null &&
                        overridePrimaryKey.Properties.Count == 1 &&
                        overrideEntityTypeMetadata.FindProperty("ExternalCode") != null)
                    {
                        // The key name and key type come from the override entity, so the DTO
                        // property name does not need to match that key.
                        propertyMappings.Add(new DtoForeignKeyMapping
                        {
                            DtoProperty = dtoProperty,
                            EntityType = overrideEntityTypeMetadata.ClrType,
                            PrimaryKeyPropertyName = overridePrimaryKey.Properties[0].Name,
                            PrimaryKeyPropertyType = overridePrimaryKey.Properties[0].ClrType,
                        });
                    }
                }
                // Fallback: discovered property name must map to an entity's primary key
                // and that entity must have an ExternalCode property.
                else if (entityMetadata.TryGetValue(dtoProperty.Name, out var metadata))
                {
                    // The entity is found by matching the DTO property name to its primary-key
                    // name, for example `CustomerId` to a Customer entity keyed by `CustomerId`.
                    propertyMappings.Add(new DtoForeignKeyMapping
                    {
                        DtoProperty = dtoProperty,
                        EntityType = metadata.EntityType.ClrType,
                        PrimaryKeyPropertyName = metadata.PrimaryKey.Properties[0].Name,
                        PrimaryKeyPropertyType = metadata.PrimaryKey.Properties[0].ClrType,
                    });
                }
            }

            // One batched query runs per mapped property rather than one per DTO; the results are
            // stored on the mapping for the rewrite pass.
            foreach (var mapping in propertyMappings)
            {
                var internalKeys = new List<object>();
                // The set removes duplicates so each key is sent once, while the list keeps
                // first-seen order. Boxed keys compare by value, so two boxed int 5 values count
                // as one.
                var seenInternalKeys = new HashSet<object>();

                foreach (var dto in dtos)
                {
                    var currentValue = mapping.DtoProperty.GetValue(dto);
                    if (currentValue == null)
                    {
                        continue;
                    }

                    // Converts the DTO value to the entity's key type so it matches the typed
                    // query and the result dictionary. For example, a long 5 becomes int 5 for an
                    // int key. A string that is not a Guid throws here for a Guid key, and the
                    // exception leaves this method.
                    var internalKey = ConvertInternalKeyValue(currentValue, mapping.PrimaryKeyPropertyType);
                    if (internalKey != null && seenInternalKeys.Add(internalKey))
                    {
                        internalKeys.Add(internalKey);
                    }
                }

                if (internalKeys.Count == 0)
                {
                    // An empty dictionary lets the rewrite pass call `TryGetValue` without a null
                    // check.
                    mapping.ExternalCodesByInternalKey = new Dictionary<object, string>();
                    continue;
                }

                mapping.ExternalCodesByInternalKey = await FindExternalCodesByInternalKeys(
                    mapping.EntityType,
                    mapping.PrimaryKeyPropertyName,
                    mapping.PrimaryKeyPropertyType,
                    internalKeys);
            }

            // The value is converted again so the lookup key has the same boxed type as the
            // dictionary keys built from `TKey`.
            foreach (var dto in dtos)
            {
                foreach (var mapping in propertyMappings)
                {
                    var currentValue = mapping.DtoProperty.GetValue(dto);
                    if (currentValue == null)
                    {
                        continue;
                    }

                    var internalKey = ConvertInternalKeyValue(currentValue, mapping.PrimaryKeyPropertyType);
                    // A missing row, or a null or whitespace code, leaves the internal key in
                    // place.
                    if (internalKey == null || !mapping.ExternalCodesByInternalKey.TryGetValue(internalKey, out var externalCode) || string.IsNullOrWhiteSpace(externalCode))
                    {
                        continue;
                    }

                    // For example, the code "A12" cannot go into an int property; the warning is
                    // logged and the internal key stays.
                    if (!TryConvertExternalCodeValue(externalCode, mapping.DtoProperty.PropertyType, out var convertedExternalCode))
                    {
                        _logger.LogWarning(
                            "ExternalCode {ExternalCode} for {EntityType}.{PrimaryKeyPropertyName} could not be converted to DTO property {DtoType}.{DtoProperty}.",
                            externalCode,
                            mapping.EntityType.Name,
                            mapping.PrimaryKeyPropertyName,
                            dtoType.Name,
                            mapping.DtoProperty.Name);
                        continue;
                    }

                    mapping.DtoProperty.SetValue(dto, convertedExternalCode);
                }
            }
        }

        /// <summary>
        /// Returns the value unchanged when it already has the target type (with nullable
        /// unwrapped). Guids are parsed from the value's string form. Enums go through
        /// `Enum.ToObject`, which needs an integral value. Any other type goes through
        /// `Convert.ChangeType` with the invariant culture, which throws on values that do not
        /// convert or that overflow; for example, long 40000 to short throws `OverflowException`.
        /// </summary>
        private static object ConvertInternalKeyValue(object internalKey, Type destinationType)
        {
            var targetType = Nullable.GetUnderlyingType(destinationType) ?? destinationType;
            if (targetType.IsInstanceOfType(internalKey))
            {
                return internalKey;
            }

            if (targetType == typeof(Guid))
            {
                return internalKey is Guid guidValue ? guidValue : Guid.Parse(internalKey.ToString()!);
            }

            if (targetType.IsEnum)
            {
                return Enum.ToObject(targetType, internalKey);
            }

            return Convert.ChangeType(internalKey, targetType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reflection turns a runtime `Type` into the generic `Set&lt;TEntity&gt;` call. It throws
        /// if the private generic method is not found or does not return the expected task type.
        /// </summary>
        private async Task<Dictionary<string, object>> FindInternalKeysByExternalCodes(
            Type entityType,
            string primaryKeyPropertyName,
            List<string> externalCodes)
        {
            var method = GetType().GetMethod(nameof(FindInternalKeysByExternalCodesGeneric), BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null)
            {
                throw new InvalidOperationException($"Method {nameof(FindInternalKeysByExternalCodesGeneric)} was not found.");
            }

            var genericMethod = method.MakeGenericMethod(entityType);
            var task = genericMethod.Invoke(this, new object[] { primaryKeyPropertyName, externalCodes }) as Task<Dictionary<string, object>>;
            if (task == null)
            {
                throw new InvalidOperationException($"Could not execute ExternalCode batch lookup for entity {entityType.Name}.");
            }

            return await task;
        }

        /// <summary>
        /// Loads the key and `ExternalCode` of the rows whose code is in the list, using a single
        /// IN query. Rows with a null key are dropped. Codes are grouped ignoring case, so if "ab"
        /// and "AB" both exist, only the first row's key is kept, and callers' lookups also ignore
        /// case.
        /// </summary>
        private async Task<Dictionary<string, object>> FindInternalKeysByExternalCodesGeneric<TEntity>(
            string primaryKeyPropertyName,
            List<string> externalCodes)
            where TEntity : class
        {
            var rows = await _context.Set<TEntity>()
                .Select(entity => new
                {
                    InternalKey = EF.Property<object>(entity, primaryKeyPropertyName),
                    ExternalCode = EF.Property<string>(entity, "ExternalCode"),
                })
                .Where(row => row.ExternalCode != null && externalCodes.Contains(row.ExternalCode))
                .ToListAsync();

            return rows
                .Where(row => row.InternalKey != null)
                .GroupBy(row => row.ExternalCode!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().InternalKey!, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes both the entity type and the key type, so the generic query compares keys as
        /// `TKey` instead of object.
        /// </summary>
        private async Task<Dictionary<object, string>> FindExternalCodesByInternalKeys(
            Type entityType,
            string primaryKeyPropertyName,
            Type primaryKeyPropertyType,
            List<object> internalKeys)
        {
            var method = GetType().GetMethod(nameof(FindExternalCodesByInternalKeysGeneric), BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null)
            {
                throw new InvalidOperationException($"Method {nameof(FindExternalCodesByInternalKeysGeneric)} was not found.");
            }

            var genericMethod = method.MakeGenericMethod(entityType, primaryKeyPropertyType);
            var task = genericMethod.Invoke(this, new object[] { primaryKeyPropertyName, internalKeys }) as Task<Dictionary<object, string>>;
            if (task == null)
            {
                throw new InvalidOperationException($"Could not execute internal key batch lookup for entity {entityType.Name}.");
            }

            return await task;
        }

        /// <summary>
        /// `Cast&lt;TKey&gt;` unboxes, so every key must already be boxed as exactly `TKey`; this
        /// is why callers run `ConvertInternalKeyValue` first, and a boxed long for an int key
        /// would throw `InvalidCastException`. Rows with a null code are skipped. `ToDictionary`
        /// would throw on a repeated key, but primary-key values are unique.
        /// </summary>
        private async Task<Dictionary<object, string>> FindExternalCodesByInternalKeysGeneric<TEntity, TKey>(
            string primaryKeyPropertyName,
            List<object> internalKeys)
            where TEntity : class
        {
            var typedInternalKeys = internalKeys.Cast<TKey>().ToList();

            var rows = await _context.Set<TEntity>()
                .Select(entity => new
                {
                    InternalKey = EF.Property<TKey>(entity, primaryKeyPropertyName),
                    ExternalCode = EF.Property<string>(entity, "ExternalCode"),
                })
                .Where(row =>
                    row.ExternalCode != null &&
                    typedInternalKeys.Contains(row.InternalKey))
                .ToListAsync();

            return rows
                .ToDictionary(row => (object)row.InternalKey!, row => row.ExternalCode!);
        }

        /// <summary>
        /// Nullable is unwrapped, so int? and Guid? are accepted; enums, byte and decimal are not.
        /// </summary>
        private bool IsSupportedKeyType(Type type)
        {
            var targetType = Nullable.GetUnderlyingType(type) ?? type;
            return targetType == typeof(int)
                || targetType == typeof(long)
                || targetType == typeof(short)
                || targetType == typeof(Guid)
                || targetType == typeof(string);
        }

        /// <summary>
        /// Parses a string key into int, long, short, Guid or the string itself. The number parses
        /// use the current culture. Any other type, such as decimal, throws.
        /// </summary>
        private object ConvertInternalKeyValue(string internalKey, Type targetType)
        {
            var underlyingTargetType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (underlyingTargetType == typeof(int))
            {
                return int.Parse(internalKey);
            }

            if (underlyingTargetType == typeof(long))
            {
                return long.Parse(internalKey);
            }

            if (underlyingTargetType == typeof(short))
            {
                return short.Parse(internalKey);
            }

            if (underlyingTargetType == typeof(Guid))
            {
                return Guid.Parse(internalKey);
            }

            if (underlyingTargetType == typeof(string))
            {
                return internalKey;
            }

            throw new InvalidOperationException($"Unsupported key type {targetType.Name}");
        }

        /// <summary>
        /// A string target always succeeds. Integer targets use `NumberStyles.Integer` with the
        /// invariant culture, so " 12 " and "+12" parse but "1,200" does not. Guid, short and long
        /// work the same way. Any other type, or a failed parse, returns false with a null value.
        /// </summary>
        private static bool TryConvertExternalCodeValue(string externalCode, Type targetType, out object? convertedValue)
        {
            convertedValue = null;
            var underlyingTargetType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (underlyingTargetType == typeof(string))
            {
                convertedValue = externalCode;
                return true;
            }

            if (underlyingTargetType == typeof(int) && int.TryParse(externalCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
            {
                convertedValue = intValue;
                return true;
            }

            if (underlyingTargetType == typeof(long) && long.TryParse(externalCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longValue))
            {
                convertedValue = longValue;
                return true;
            }

            if (underlyingTargetType == typeof(short) && short.TryParse(externalCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var shortValue))
            {
                convertedValue = shortValue;
                return true;
            }

            if (underlyingTargetType == typeof(Guid) && Guid.TryParse(externalCode, out var guidValue))
            {
                convertedValue = guidValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns only the first column of the primary key, so a composite key gives just its
        /// first column's name. Throws when the entity is not in the model or has no key.
        /// </summary>
        private string GetPrimaryKeyName<TEntity>() where TEntity : class
        {
            var primaryKeyProperty = _context.Model
                .FindEntityType(typeof(TEntity))?
                .FindPrimaryKey()?
                .Properties
                .FirstOrDefault();

            if (primaryKeyProperty == null)
            {
                throw new InvalidOperationException($"Primary key not found for entity {typeof(TEntity).Name}");
            }

            return primaryKeyProperty.Name;
        }

        /// <summary>
        /// Downloads one table and stores it. Any exception from the request, the checks, the key
        /// rewrite or the write is logged and swallowed, so the caller gets no failure signal,
        /// unlike `SyncInBatched`.
        /// </summary>
        public async Task SyncIn<TDto, TEntity>(
            string tableName,
            Func<TDto, object[]> keySelector,
            bool useIdentityInsert = false,
            string? parentExportType = null,
            string? dtoForeignKeyPropertyName = null)
            where TEntity : class
        {
            try
            {
                _logger.LogInformation("Getting "+tableName);
                var dtos = new List<TDto>();
                // "Causes" is the only table fetched with the `storeCountryLanguageId` query.
                // Every other table is filtered by the `storeId` and `cashRegister` fields.
                if (tableName == "Causes")
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>(tableName + "?storeCountryLanguageId=ITA");
                }
                else
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>(tableName+$"?storeId={storeId}&cashregisterId={cashRegister}");
                }
                CheckDtos(dtos, tableName);

                // The parent key is replaced only when both the export type and the DTO property
                // name are given, and it is done before the write so the stored rows carry local
                // parent keys.
                if (!string.IsNullOrWhiteSpace(parentExportType) && !string.IsNullOrWhiteSpace(dtoForeignKeyPropertyName))
                {
                    await ReplaceParentKeyFromExportData(dtos, parentExportType, dtoForeignKeyPropertyName);
                }

                // True sends the rows to `UpsertDtos` with the identity flag. False sends them to
                // `InsertDtosWithExportData`, which takes no identity flag.
                if (useIdentityInsert)
                    await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);
                else
                    await InsertDtosWithExportData<TDto, TEntity>(tableName, keySelector, dtos);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"Error downloading "+tableName);
            }
        }

        /// <summary>
        /// Rewrites one parent-reference property using `ExportData` rows of the given export type,
        /// matching by the value's string form. For example, `ParentId` 15 and a row with
        /// `ExportKey` "15" and `InternalKey` 203 make `ParentId` 203. Values with no matching row
        /// are logged and keep their value.
        /// </summary>
        private async Task ReplaceParentKeyFromExportData<TDto>(
            List<TDto> dtos,
            string parentExportType,
            string dtoForeignKeyPropertyName)
        {
            if (dtos == null || dtos.Count == 0)
            {
                return;
            }

            // The property is found case-sensitively among public properties. A wrong name throws,
            // and `SyncIn` catches and logs it.
            var foreignKeyProperty = typeof(TDto).GetProperty(dtoForeignKeyPropertyName);
            if (foreignKeyProperty == null)
            {
                throw new InvalidOperationException($"Property '{dtoForeignKeyPropertyName}' not found on DTO '{typeof(TDto).Name}'.");
            }

            // Distinct string forms let a single query fetch every needed mapping.
            var oldParentKeys = dtos
                .Select(dto => foreignKeyProperty.GetValue(dto))
                .Where(value => value != null)
                .Select(value => value!.ToString()!)
                .Distinct()
                .ToList();

            if (oldParentKeys.Count == 0)
            {
                return;
            }

            // `ToDictionaryAsync` throws if two rows of the same export type share an `ExportKey`.
            var exportMap = await _context.ExportData
                .Where(x => x.ExportType == parentExportType && oldParentKeys.Contains(x.ExportKey))
                .ToDictionaryAsync(x => x.ExportKey, x => x.InternalKey);

            foreach (var dto in dtos)
            {
                var currentValue = foreignKeyProperty.GetValue(dto);
                if (currentValue == null)
                {
                    continue;
                }

                var currentKey = currentValue.ToString()!;
                if (!exportMap.TryGetValue(currentKey, out var newParentKey))
                {
                    _logger.LogWarning(
                        "No ExportData mapping found for parent {ParentExportType}. ExportKey={ExportKey}",
                        parentExportType,
                        currentKey);
                    continue;
                }

                var destinationType = Nullable.GetUnderlyingType(foreignKeyProperty.PropertyType)
                    ?? foreignKeyProperty.PropertyType;

                // The nullable wrapper is removed because `Convert.ChangeType` cannot target
                // `Nullable<T>`. Without a format provider, this conversion uses the current
                // culture.
                foreignKeyProperty.SetValue(dto, Convert.ChangeType(newParentKey, destinationType));
            }
        }

        /// <summary>
        /// Same flow as `SyncIn`, but it always upserts, fetches through `GetBigDtos` using only
        /// the table name, and reports success as true or failure (after logging) as false.
        /// </summary>
        public async Task<bool> SyncInBatched<TDto, TEntity>(
string tableName,
Func<TDto, object[]> keySelector,
bool useIdentityInsert = false)
where TEntity : class
        {
            try
            {
                _logger.LogInformation("Getting "+tableName);
                var dtos = await GetBigDtos<TDto,TEntity>(tableName);

                CheckDtos(dtos, tableName);

                await UpsertDtos<TDto, TEntity>(tableName, keySelector, useIdentityInsert, dtos);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,"Error downloading "+tableName);
                return false;
            }
        }

        /// <summary>
        /// Checks for rows before any HTTP call, so a table that already has data costs only one
        /// query. `new()` is required by `InsertDtosIfEmpty`.
        /// </summary>
        public async Task SyncIfEmptyTable<TDto, TEntity>(
    string tableName,
    bool useIdentityInsert = false)
    where TEntity : class, new()
        {
            try
            {
                bool hasRows = await _context.Set<TEntity>().AnyAsync();

                if (hasRows)
                {
                    _logger.LogInformation(tableName + " already has data. Skipping sync.");
                    return;
                }

                await SyncInIfEmpty<TDto, TEntity>(tableName, useIdentityInsert);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error syncing " + tableName + " if empty");
            }
        }

        /// <summary>
        /// Fetches without checking emptiness first; the emptiness check happens inside the
        /// transaction in `InsertDtosIfEmpty`. Errors, including ones that method rethrows, are
        /// logged here and not propagated.
        /// </summary>
        public async Task SyncInIfEmpty<TDto, TEntity>(
            string tableName,
            bool useIdentityInsert = false)
            where TEntity : class, new()
        {
            try
            {
                _logger.LogInformation("Getting " + tableName);

                List<TDto>? dtos;

                if (tableName == "Causes")
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>(
                        tableName + "?storeCountryLanguageId=ITA");
                }
                else
                {
                    dtos = await client.GetFromJsonAsync<List<TDto>>(
                        tableName + $"?storeId={storeId}&cashregisterId={cashRegister}");
                }

                CheckDtos(dtos, tableName);

                // A null or empty response logs and returns without opening a transaction.
                if (dtos == null || !dtos.Any())
                {
                    _logger.LogInformation("No data received for " + tableName);
                    return;
                }

                await InsertDtosIfEmpty<TDto, TEntity>(tableName, useIdentityInsert, dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName);
            }
        }

        /// <summary>
        /// Inside one transaction, it checks again that the table is empty, maps each DTO onto a
        /// new entity with AutoMapper, and saves everything in one `SaveChanges`. Any failure rolls
        /// back and rethrows.
        /// </summary>
        private async Task InsertDtosIfEmpty<TDto, TEntity>(
    string tableName,
    bool useIdentityInsert,
    List<TDto> dtos)
    where TEntity : class, new()
        {

            // `using` disposes the transaction on every path. The early return below does not
            // commit, so nothing is written.
            using var transaction =
                await _context.Database.BeginTransactionAsync();

            try
            {
                // A second check is needed because another writer may have filled the table after
                // the caller's check or the download.
                bool hasRows = await _context.Set<TEntity>().AnyAsync();

                if (hasRows)
                {
                    _logger.LogInformation(tableName + " was filled meanwhile. Skipping insert.");
                    return;
                }

                if (useIdentityInsert)
                {
                    // The SQL Server `IDENTITY_INSERT` setting lets the DTOs' own identity values
                    // be inserted into the `dbo` table named by `tableName`. "]" is doubled for
                    // bracket quoting, so "A]B" becomes [A]]B].
                    await _context.Database.ExecuteSqlRawAsync(
                        "SET IDENTITY_INSERT dbo.[" + tableName.Replace("]", "]]") + "] ON");
                }

                foreach (var dto in dtos)
                {
                    var entity = new TEntity();
                    _mapper.Map(dto, entity);

                    _context.Set<TEntity>().Add(entity);
                }

                await _context.SaveChangesAsync();

                // The setting is switched off before commit, because SQL Server allows it on for
                // only one table per session.
                if (useIdentityInsert)
                {
                    await _context.Database.ExecuteSqlRawAsync(
                        "SET IDENTITY_INSERT dbo.[" + tableName.Replace("]", "]]") + "] OFF");
                }

                await transaction.CommitAsync();

                _logger.LogInformation(tableName + " synced successfully.");
            }
            catch (Exception ex)
            {
                if (useIdentityInsert)
                {
                    // A best-effort reset whose own error is ignored, so the original exception is
                    // the one rethrown.
                    try
                    {
                        await _context.Database.ExecuteSqlRawAsync(
                            "SET IDENTITY_INSERT dbo.[" + tableName.Replace("]", "]]") + "] OFF");
                    }
                    catch { }
                }

                await transaction.RollbackAsync();
                _logger.LogError(ex,"Error inserting "+tableName);

                throw;
            }
        }

        /// <summary>
        /// Incremental download: reads the newest local modify time and asks the API only for later
        /// changes. An empty table, or one with only null times, falls back to 1900-01-01 and so
        /// downloads everything. Errors are logged and swallowed.
        /// </summary>
        public async Task SyncInBigModifyTime<TDto, TEntity>(
        string tableName,
        Func<TDto, object[]> keySelector,
        Expression<Func<TEntity, DateTime?>> modifyTimeSelector,
        bool useIdentityInsert = false)
        where TEntity : class
        {
            try
            {
                // Only the request URL carries the query string; `tableName` is still what is used
                // for logging and for `UpsertDtos`.
                string url = tableName;

                var maxDate = await _context
                    .Set<TEntity>()
                    .MaxAsync(modifyTimeSelector);

                var lastDate = maxDate ?? new DateTime(1900, 1, 1);

                // The round-trip "o" format keeps full precision, and escaping turns characters
                // such as ":" and "+" into percent codes so the URL stays valid.
                url += "?lastUpdateTime=" + Uri.EscapeDataString(lastDate.ToString("o"));

                _logger.LogInformation("Getting " + tableName);

                var dtos = await GetBigDtos<TDto, TEntity>(url);

                CheckDtos(dtos, tableName);

                await UpsertDtos<TDto, TEntity>(
                    tableName,
                    keySelector,
                    useIdentityInsert,
                    dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName);
            }
        }
    }
}
