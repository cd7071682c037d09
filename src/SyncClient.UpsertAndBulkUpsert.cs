/*
 * Moves downloaded DTOs into the local database by two routes. The first is row by row through the
 * EF change tracker: UpsertDtos finds or creates each entity, maps the DTO onto it with AutoMapper
 * and saves once, optionally with SQL Server IDENTITY_INSERT switched on. The second is set-based:
 * BulkUpsertContactsAndFidelityCards opens its own SqlConnection and transaction, and
 * BulkUpsertSyncDtos builds a typed temp table, bulk-copies the page into it, then runs
 * ExecuteBulkUpdate and BulkInsertMissingRowsAsync against the target table. The private key and
 * reflection helpers read and write entity values through the EF model and PropertyInfo. All paths
 * share _context, _mapper and _logger.
 */
using Entities;
using Entities.Entities;
using Dtos;
using System.Net.Http.Json;
using System.Reflection;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Builds the predicate entity =&gt; EF.Property(entity, n1) == v1 &amp;&amp; ... from
        /// names and values paired by index, and returns the first match or null. For example,
        /// names ["StoreId","Code"] with values [3L,"A"] against an int StoreId become StoreId == 3
        /// &amp;&amp; Code == "A". The long 3 is turned into an int by ConvertKeyValue. keyValues
        /// must be at least as long as the names array, or indexing throws.
        /// </summary>
        private async Task<TEntity> FindEntityByCompositeKey<TEntity>(
            string[] entityKeyPropertyNames,
            object[] keyValues)
            where TEntity : class
        {
            var entityType = _context.Model.FindEntityType(typeof(TEntity))
                ?? throw new InvalidOperationException($"Entity type {typeof(TEntity).Name} not found.");

            var parameter = Expression.Parameter(typeof(TEntity), "entity");
            Expression? predicate = null;

            for (int i = 0; i < entityKeyPropertyNames.Length; i++)
            {
                var name = entityKeyPropertyNames[i];
                // FindProperty reads the EF model rather than the CLR type, so the name must be a
                // mapped property name.
                var property = entityType.FindProperty(name)
                    ?? throw new InvalidOperationException(
                        $"Property '{name}' not found on entity '{typeof(TEntity).Name}'.");

                // The value must already have the property's type, because Expression.Constant
                // below is typed with property.ClrType and rejects a mismatched value.
                var convertedValue = ConvertKeyValue(keyValues[i], property.ClrType, name, typeof(TEntity).Name);

                // EF.Property lets EF translate the access into a column reference by name, so no
                // CLR member expression is needed.
                var propertyAccess = Expression.Call(
                    typeof(EF),
                    nameof(EF.Property),
                    new[] { property.ClrType },
                    parameter,
                    Expression.Constant(property.Name));

                var valueExpression = Expression.Constant(convertedValue, property.ClrType);
                var equalityExpression = Expression.Equal(propertyAccess, valueExpression);

                predicate = predicate == null
                    ? equalityExpression
                    : Expression.AndAlso(predicate, equalityExpression);
            }

            // Reached only when the names array is empty, because every loop pass assigns
            // predicate.
            if (predicate == null)
            {
                throw new InvalidOperationException(
                    $"No composite key predicate was built for {typeof(TEntity).Name}.");
            }

            var lambda = Expression.Lambda<Func<TEntity, bool>>(predicate, parameter);
            return await _context.Set<TEntity>().FirstOrDefaultAsync(lambda);
        }

        /// <summary>
        /// Assigns each value to the CLR property of the same index through reflection, after
        /// ConvertKeyValue has changed it to the property's type. An unknown name throws partway
        /// through, and the properties assigned before it keep their new values.
        /// </summary>
        private void SetEntityPropertyValues<TEntity>(
            TEntity entity,
            string[] entityPropertyNames,
            object[] values)
            where TEntity : class
        {
            for (int i = 0; i < entityPropertyNames.Length; i++)
            {
                var propertyName = entityPropertyNames[i];
                var property = typeof(TEntity).GetProperty(propertyName);

                if (property == null)
                {
                    throw new InvalidOperationException(
                        $"Property '{propertyName}' not found on entity '{typeof(TEntity).Name}'.");
                }

                var convertedValue = ConvertKeyValue(
                    values[i],
                    property.PropertyType,
                    property.Name,
                    typeof(TEntity).Name);

                property.SetValue(entity, convertedValue);
            }
        }

        /// <summary>
        /// Snapshots the current primary key values from the CLR object, keyed by EF property name.
        /// A key property with no public CLR property, such as a shadow key, throws.
        /// RestorePrimaryKeyValues reads this same dictionary shape back.
        /// </summary>
        private Dictionary<string, object?> GetPrimaryKeyValues<TEntity>(TEntity entity)
            where TEntity : class
        {
            var entityType = _context.Model.FindEntityType(typeof(TEntity))
                ?? throw new InvalidOperationException($"Entity type {typeof(TEntity).Name} not found.");

            var primaryKey = entityType.FindPrimaryKey();
            if (primaryKey == null)
            {
                throw new InvalidOperationException($"Primary key not found for {typeof(TEntity).Name}.");
            }

            // Lookups are case-insensitive, but the keys are stored with EF's exact names, which
            // RestorePrimaryKeyValues then passes to GetProperty.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            foreach (var keyProperty in primaryKey.Properties)
            {
                var propertyInfo = typeof(TEntity).GetProperty(keyProperty.Name)
                    ?? throw new InvalidOperationException(
                        $"Property {keyProperty.Name} not found on {typeof(TEntity).Name}.");

                values[keyProperty.Name] = propertyInfo.GetValue(entity);
            }

            return values;
        }

        private void RestorePrimaryKeyValues<TEntity>(
            TEntity entity,
            Dictionary<string, object?>? primaryKeyValues)
            where TEntity : class
        {
            // A null snapshot means there is nothing to restore, so the entity is left untouched.
            if (primaryKeyValues == null)
            {
                return;
            }

            foreach (var kvp in primaryKeyValues)
            {
                var property = typeof(TEntity).GetProperty(kvp.Key);

                if (property == null)
                {
                    throw new InvalidOperationException(
                        $"Property {kvp.Key} not found on {typeof(TEntity).Name}.");
                }

                // Values are written back exactly as captured, with no type conversion.
                property.SetValue(entity, kvp.Value);
            }
        }

        /// <summary>
        /// Changes a value to the target type with Convert.ChangeType, which cannot target
        /// Nullable&lt;T&gt;, so an int? target is unwrapped to int first. For example, "42"
        /// becomes int 42. A null value returns null for any target type, even a non-nullable one.
        /// A conversion failure is rethrown with the entity and property names attached.
        /// </summary>
        private static object? ConvertKeyValue(
            object? value,
            Type targetType,
            string propertyName,
            string entityTypeName)
        {
            var nonNullableType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (value == null)
            {
                return null;
            }

            try
            {
                return Convert.ChangeType(value, nonNullableType);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not convert key value '{value}' to {nonNullableType.Name} for {entityTypeName}.{propertyName}.",
                    ex);
            }
        }

        /// <summary>
        /// Replaces a zero-length byte[] with null on every public readable and writable byte[]
        /// property of the static type TEntity. Null and non-empty arrays are left as they are.
        /// </summary>
        private static void NormalizeEmptyByteArrays<TEntity>(TEntity entity)
        {
            var properties = typeof(TEntity)
                .GetProperties()
                .Where(p => p.PropertyType == typeof(byte[]) && p.CanRead && p.CanWrite);

            foreach (var property in properties)
            {
                var value = (byte[]?)property.GetValue(entity);

                if (value is { Length: 0 })
                {
                    property.SetValue(entity, null);
                }
            }
        }

        /// <summary>
        /// Each DTO is looked up by the match-field expression when both match selectors are given,
        /// otherwise by keySelector. When the lookup finds nothing, a new TEntity is created and
        /// added. When keySelector is also null, every DTO becomes a new entity. The DTO is mapped
        /// onto the existing instance so the tracker sees the changed properties.
        /// </summary>
        public async Task UpsertDtos<TDto, TEntity, TField>(
            string tableName,
            Func<TDto, object[]?> keySelector,
            bool useIdentityInsert,
            List<TDto> dtos,
            Expression<Func<TEntity, TField>>? matchFieldSelector = null,
            Func<TDto, TField>? matchValueSelector = null)
            where TEntity : class, new()
        {
            foreach (var dto in dtos)
            {
                TEntity? entity = null;

                // Both selectors are needed. With only one of them, the key lookup is used.
                if (matchFieldSelector != null && matchValueSelector != null)
                {
                    var matchValue = matchValueSelector(dto);

                    var predicate = BuildEqualsExpression(matchFieldSelector, matchValue);

                    entity = await _context.Set<TEntity>().FirstOrDefaultAsync(predicate);
                }
                else if (keySelector != null)
                {
                    var key = keySelector(dto);
                    // FindAsync returns an already tracked instance without a query. The key array
                    // must follow the order of the EF primary key properties.
                    entity = await _context.Set<TEntity>().FindAsync(key);
                }

                bool isNew = false;
                if (entity == null)
                {
                    entity = new TEntity();
                    isNew = true;
                }

                _mapper.Map(dto, entity);

                if (isNew)
                {
                    _context.Set<TEntity>().Add(entity);
                }
            }

            // The counts are taken before saving because SaveChanges resets the states to
            // Unchanged. Entries() runs change detection when auto-detect is on, so mapped edits
            // appear as Modified. Entries of TEntity that were tracked before this call are
            // counted too.
            int addedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Added);
            int updatedCount = _context.ChangeTracker.Entries<TEntity>().Count(e => e.State == EntityState.Modified);

            if (!useIdentityInsert)
            {
                await _context.SaveChangesAsync();
            }
            else
            {
                // IDENTITY_INSERT holds only for the session that set it. The connection is opened
                // explicitly so the SET statements and SaveChanges run on the same connection
                // instead of one EF opens and closes per command.
                await _context.Database.OpenConnectionAsync();
                try
                {
                    await _context.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT dbo.{tableName} ON");

                    await _context.SaveChangesAsync();
                }
                finally
                {
                    // Runs even when the save fails. SQL Server allows IDENTITY_INSERT on only one
                    // table per session, so leaving it on would block the next table. The tracker
                    // is cleared only on this branch, so entities from the other branch stay
                    // tracked.
                    await _context.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT dbo.{tableName} OFF");
                    await _context.Database.CloseConnectionAsync();
                    _context.ChangeTracker.Clear();
                }
            }


            // The table name is logged under the Url placeholder, and the counts are the ones
            // taken before saving.
            _logger.LogInformation("Saved changes for {Url}: {AddedCount} added, {UpdatedCount} updated", tableName, addedCount, updatedCount);

        }

        /// <summary>
        /// Reuses the selector's parameter and body to build x =&gt; body == value. A top-level
        /// Convert node is dropped first. For example, x =&gt; (object)x.Code with "A" becomes x
        /// =&gt; x.Code == "A", with the constant typed as string. A value that cannot be assigned
        /// to body.Type makes Expression.Constant throw.
        /// </summary>
        private static Expression<Func<TEntity, bool>> BuildEqualsExpression<TEntity, TField>(
            Expression<Func<TEntity, TField>> fieldSelector,
            TField value)
        {
            var parameter = fieldSelector.Parameters[0];
            var body = fieldSelector.Body;

            if (body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
            {
                body = unary.Operand;
            }

            var constant = Expression.Constant(value, body.Type);

            var equal = Expression.Equal(body, constant);

            return Expression.Lambda<Func<TEntity, bool>>(equal, parameter);
        }

        /// <summary>
        /// Throws for a null list. It returns normally for both an empty and a non-empty list, so
        /// callers go on and use the list either way.
        /// </summary>
        public void CheckDtos<TDto>(List<TDto>? dtos, string tableName)
        {
            if (dtos is null)
            {
                throw new Exception("Cannot deserialize the api response");
            }
            else if (dtos.Count == 0)
            {
                _logger.LogInformation("No data returned");
                return;
            }

            _logger.LogDebug("Retrieved {Count} DTOs for {Url}", dtos.Count, tableName);
        }

        private async Task SyncAlternativeAddresses()
        {
            try
            {
                // The work runs only when IsTableUpdated returns true for the lower-case table
                // name.
                if (IsTableUpdated("AlternativeAddresses".ToLower()))
                {
                    _logger.LogInformation("Getting AlternativeAddresses");
                    var downloadedDtos = await client.GetFromJsonAsync<List<AlternativeAddressDto>>(
                        $"AlternativeAddresses?storeId={storeId}&cashregisterId={cashRegister}");
                    CheckDtos(downloadedDtos, "AlternativeAddresses");

                    // Keyed by AlternativeAddressId with IDENTITY_INSERT on, so the downloaded
                    // identity values are written as they are.
                    await UpsertDtos<AlternativeAddressDto, AlternativeAddress>(
                        "AlternativeAddresses",
                        (dto) => [dto.AlternativeAddressId],
                        true,
                        downloadedDtos);

                    // Marks the table only after the upsert finished. Any earlier exception jumps
                    // to the catch, which logs it and skips the marking.
                    await MarkTableAsUpdated("AlternativeAddresses".ToLower());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while syncing AlternativeAddresses");
            }
        }

        private async Task<ContactSyncPageResult> BulkUpsertContactsAndFidelityCards(List<ContactDto> downloadedDtos)
        {
            // Keeps one contact per ContactId, the last in the page. For example, ids 5, 7, 5 give
            // two rows: 5, with the third DTO's values, and 7. The groups keep the order in which
            // each id first appears.
            var contactDtos = downloadedDtos.GroupBy(x => x.ContactId).Select(x => x.Last()).ToList();
            // Fidelity cards come from the nested property. Null cards are skipped, and duplicates
            // are collapsed by the card's ContactId, the last one winning.
            var fidelityCardDtos = downloadedDtos
                .Select(x => x.FidelityCard)
                .Where(x => x is not null)
                .Select(x => x!)
                .GroupBy(x => x.ContactId)
                .Select(x => x.Last())
                .ToList();

            var connectionString = _context.Database.GetConnectionString()
                ?? throw new InvalidOperationException("Local database connection string is not configured.");

            // A separate connection using the context's connection string. The # temp tables
            // belong to this session, so they disappear when the connection is disposed, and the
            // fixed names cannot clash across calls.
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();

            try
            {
                // Both bulk upserts run inside one transaction. An exception in either rolls both
                // back and is rethrown.
                var contactResult = await BulkUpsertSyncDtos<ContactDto, Contact>(
                    connection,
                    transaction,
                    "#ContactsSync",
                    contactDtos,
                    ContactPropertiesExcludedFromBulkUpdate,
                    ContactInsertSqlValues);

                var fidelityCardResult = await BulkUpsertSyncDtos<FidelityCardDto, FidelityCard>(
                    connection,
                    transaction,
                    "#FidelityCardsSync",
                    fidelityCardDtos,
                    EmptyPropertySet,
                    EmptyInsertSqlValues);

                await transaction.CommitAsync();

                return new ContactSyncPageResult(
                    contactResult.Added,
                    contactResult.Updated,
                    fidelityCardResult.Added,
                    fidelityCardResult.Updated);
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        /// <summary>
        /// Upserts a page of DTOs with one temp-table load and three set operations.
        /// The temp table exactly matches the changed columns of the sync DTO.  Target
        /// columns omitted from that subset keep their current value on existing rows and
        /// receive their configured value or database default on new rows.
        /// Excluded-column changes are not counted; all other changes are counted.
        /// </summary>

        private async Task<BulkUpsertResult> BulkUpsertSyncDtos<TDto, TEntity>(
            SqlConnection connection,
            SqlTransaction transaction,
            string tempTableName,
            List<TDto> dtos,
            IReadOnlySet<string> excludedEntityProperties,
            IReadOnlyDictionary<string, string> insertSqlValues)
            where TEntity : class
        {
            // An empty page returns zeros before any SQL runs, so no temp table is created.
            if (dtos.Count == 0)
            {
                return new BulkUpsertResult(0, 0);
            }

            var entityType = _context.Model.FindEntityType(typeof(TEntity))
                ?? throw new InvalidOperationException($"Entity metadata was not found for {typeof(TEntity).Name}.");
            var table = entityType.GetTableName()
                ?? throw new InvalidOperationException($"Table name was not found for {typeof(TEntity).Name}.");
            // The store object is built with the raw, possibly null, schema for metadata lookups.
            // The dbo fallback is used only in the SQL text.
            var storeObject = StoreObjectIdentifier.Table(table, entityType.GetSchema());
            var schema = entityType.GetSchema() ?? "dbo";
            var key = entityType.FindPrimaryKey()
                ?? throw new InvalidOperationException($"Primary key was not found for {typeof(TEntity).Name}.");
            // The temp table's unique index and the update join each use one column, so composite
            // keys are refused.
            if (key.Properties.Count != 1)
            {
                throw new InvalidOperationException($"Bulk contact sync requires a single-column key for {typeof(TEntity).Name}.");
            }
            var primaryKeyPropertyName = key.Properties[0].Name;

            // DTO properties are matched to entity property names case-insensitively. Two DTO
            // properties whose names differ only in case make ToDictionary throw.
            var dtoProperties = typeof(TDto)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead)
                .ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);

            // The temp table columns are the entity properties that are not computed, not
            // rowversion, have no default, and have a same-named DTO property. The store type for
            // each CAST comes from GetColumnType().
            var columns = entityType
                .GetProperties()
                .Where(property => property.GetComputedColumnSql(storeObject) is null)
                .Where(property => !IsTimeStamp(property))
                .Where(property => !CanUseColumnDefault(property))
                .Where(property => dtoProperties.ContainsKey(property.Name))
                .Select(property => new BulkSyncColumn(
                    property.Name,
                    property.GetColumnName(storeObject!)!,
                    dtoProperties[property.Name],
                    property.ValueGenerated.HasFlag(ValueGenerated.OnUpdate),
                    excludedEntityProperties.Contains(property.Name))
                { TempSqlType = property.GetColumnType() })
                .ToList();
            // The key must survive these filters, so a DTO without the key property, or a
            // defaulted key column, throws here.
            var keyColumn = columns.SingleOrDefault(column => column.EntityPropertyName == primaryKeyPropertyName)
                ?? throw new InvalidOperationException($"DTO {typeof(TDto).Name} does not expose key {primaryKeyPropertyName}.");

            var targetTableName = $"{DelimitSyncIdentifier(schema)}.{DelimitSyncIdentifier(table)}";
            var delimitedTempTableName = DelimitSyncIdentifier(tempTableName);
            // SELECT TOP (0) ... INTO creates an empty temp table with exactly these store types
            // and reads no rows from the target. Columns built from CAST(NULL) are nullable.
            var selectColumns = string.Join(", ", columns.Select(column =>
                $"CAST(NULL AS {column.TempSqlType}) AS {DelimitSyncIdentifier(column.ColumnName)}"));

            // For table Contacts the index name is built from "IX_ContactsSync_Key". The unique
            // clustered index rejects duplicate keys in the page.
            var keyIndexName = DelimitSyncIdentifier("IX_" + table + "Sync_Key");
            var createCommand = new SqlCommand($$"""
                SELECT TOP (0) {{selectColumns}}
                INTO {{delimitedTempTableName}}
                FROM {{targetTableName}};

                CREATE UNIQUE CLUSTERED INDEX {{keyIndexName}}
                ON {{delimitedTempTableName}} ({{DelimitSyncIdentifier(keyColumn.ColumnName)}});
                """, connection, transaction);
            try
            {
                createCommand.CommandTimeout = 300;
                await createCommand.ExecuteNonQueryAsync();
            }
            finally
            {
                await createCommand.DisposeAsync();
            }

            // The batch size is the page size capped by priceListDetailsBatchSize. For example,
            // 250 DTOs with a field value of 5000 give 250. Columns are mapped by name, because
            // the DataTable uses the same column names as the temp table.
            using (var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.TableLock, transaction))
            {
                bulkCopy.DestinationTableName = tempTableName;
                bulkCopy.BatchSize = Math.Min(dtos.Count, priceListDetailsBatchSize);
                bulkCopy.BulkCopyTimeout = 300;
                bulkCopy.EnableStreaming = true;
                foreach (var column in columns)
                {
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }

                await bulkCopy.WriteToServerAsync(CreateBulkSyncDataTable(dtos, columns));
            }

            // Excluded columns are still loaded, and the full column list goes to the insert step.
            // Only the update skips them.
            var changedColumns = columns.Where(column => !column.ExcludeFromChangeDetection).ToList();
            var updatedCount = await ExecuteBulkUpdate(connection, transaction, targetTableName, delimitedTempTableName, keyColumn, changedColumns);
            var addedCount = await BulkInsertMissingRowsAsync(columns, insertSqlValues, entityType, storeObject, keyColumn, targetTableName, delimitedTempTableName, connection, transaction);

            return new BulkUpsertResult(addedCount, updatedCount);
        }

        /// <summary>
        /// A rowversion column: the database writes it, so it is never loaded or compared.
        /// </summary>
        private static bool IsTimeStamp(IProperty property)
        {
            // Both conditions are needed: a concurrency token the application sets itself is still
            // loaded and compared.
            return property.IsConcurrencyToken && property.ValueGenerated == ValueGenerated.OnAddOrUpdate;
        }

        /// <summary>
        /// A column with a configured default value or default SQL, which new rows take from the
        /// database.
        /// </summary>
        private static bool CanUseColumnDefault(IProperty property)
        {
            // Any configured default counts, including a value default such as HasDefaultValue(0).
            // Such a column is also never sent on updates, so existing rows keep their stored
            // value.
            return property.GetDefaultValueSql() != null || property.GetDefaultValue() != null;
        }

        /// <summary>
        /// One DataTable row per DTO is filled in column order, with null values stored as DBNull.
        /// BeginLoadData suspends notifications, index maintenance and constraints until
        /// EndLoadData.
        /// </summary>
        private static DataTable CreateBulkSyncDataTable<TDto>(List<TDto> dtos, List<BulkSyncColumn> columns)
        {
            var dataTable = new DataTable { MinimumCapacity = dtos.Count };
            foreach (var column in columns)
            {
                dataTable.Columns.Add(column.ColumnName, GetBulkDataColumnType(column.DtoProperty.PropertyType));
            }

            dataTable.BeginLoadData();
            foreach (var dto in dtos)
            {
                var row = dataTable.NewRow();
                foreach (var column in columns)
                {
                    row[column.ColumnName] = ConvertBulkValue(column.DtoProperty.GetValue(dto));
                }

                dataTable.Rows.Add(row);
            }

            dataTable.EndLoadData();
            return dataTable;
        }

        /// <summary>
        /// DataColumn cannot be Nullable&lt;T&gt;, so the type is unwrapped. DateOnly and TimeOnly
        /// are carried as DateTime, and an enum as its underlying type, for example byte for a
        /// byte-backed enum. ConvertBulkValue produces the matching values.
        /// </summary>
        private static Type GetBulkDataColumnType(Type propertyType)
        {
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (type == typeof(DateOnly) || type == typeof(TimeOnly))
            {
                return typeof(DateTime);
            }

            if (type.IsEnum)
            {
                return Enum.GetUnderlyingType(type);
            }

            return type;
        }

        /// <summary>
        /// DateOnly becomes midnight of that date. TimeOnly 13:45 becomes 1900-01-01 13:45, on SQL
        /// Server's datetime base date. An enum value such as Active = 2 becomes its underlying
        /// number 2.
        /// </summary>
        private static object ConvertBulkValue(object? value)
        {
            return value switch
            {
                null => DBNull.Value,
                DateOnly date => date.ToDateTime(TimeOnly.MinValue),
                TimeOnly time => new DateTime(1900, 1, 1).Add(time.ToTimeSpan()),
                Enum enumValue => Convert.ChangeType(enumValue, Enum.GetUnderlyingType(enumValue.GetType())),
                _ => value
            };
        }

        /// <summary>
        /// Updates joined rows only when at least one compared column differs, and returns how many
        /// changed. EXCEPT treats two NULLs as equal, unlike &lt;&gt;. For example, a target City
        /// of NULL against a source City of NULL matches, while NULL against 'X' differs and is
        /// counted once. An empty column list returns 0 without SQL, since a SET with no
        /// assignments is invalid.
        /// </summary>
        private static async Task<int> ExecuteBulkUpdate(
            SqlConnection connection,
            SqlTransaction transaction,
            string targetTableName,
            string tempTableName,
            BulkSyncColumn keyColumn,
            List<BulkSyncColumn> updateColumns)
        {
            if (updateColumns.Count == 0)
            {
                return 0;
            }

            var assignments = string.Join(",\n    ", updateColumns.Select(x =>
                $"T.{DelimitSyncIdentifier(x.ColumnName)} = S.{DelimitSyncIdentifier(x.ColumnName)}"));
            var targetComparableColumns = string.Join(", ", updateColumns.Select(x => $"T.{DelimitSyncIdentifier(x.ColumnName)}"));
            var sourceComparableColumns = string.Join(", ", updateColumns.Select(x => $"S.{DelimitSyncIdentifier(x.ColumnName)}"));
            var keySql = DelimitSyncIdentifier(keyColumn.ColumnName);
            // OUTPUT ... INTO collects one row per updated row. Unlike a bare OUTPUT, it is
            // allowed on targets with enabled triggers and keeps COUNT(*) as the only result set.
            var sql = $"""
                DECLARE @ChangedRows TABLE ([Changed] bit NOT NULL);

                UPDATE T
                SET
                    {assignments}
                OUTPUT CAST(1 AS bit) INTO @ChangedRows
                FROM {targetTableName} T
                INNER JOIN {tempTableName} S ON S.{keySql} = T.{keySql}
                WHERE EXISTS (
                    SELECT {targetComparableColumns}
                    EXCEPT
                    SELECT {sourceComparableColumns});

                SELECT COUNT(*) FROM @ChangedRows;
                """;

            await using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = 300 };
            // UPDATE with OUTPUT INTO returns no result set, so ExecuteScalarAsync reads the
            // COUNT(*) from the final SELECT.
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }
    }
}
