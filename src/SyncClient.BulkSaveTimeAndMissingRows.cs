/*
 * Saves synchronized rows into the local SQL Server database by staging them in a session temp
 * table and then running set-based statements against the real table. For Time, the DTO list is
 * bulk-copied into #TimeSync, matching rows are updated, new rows are inserted, and all of it
 * commits or rolls back as one transaction on its own connection. The second method builds an
 * INSERT ... SELECT that copies only temp-table rows whose key is absent from the target, and
 * returns how many rows it wrote.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using Dtos;
using Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlTypes;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        private async Task BulkSaveTimeAsync(List<TimeDto> dtos)
        {
            _logger.LogInformation("Saving Time using set-based bulk sync: {Count} rows", dtos.Count);

            // The connection string comes from the EF context, but a separate SqlConnection is
            // opened, so this work runs outside any transaction the context holds.
            var connectionString = _context.Database.GetConnectionString() ?? throw new InvalidOperationException("Local database connection string is not configured.");
            await using var connection = new SqlConnection(connectionString);

            await connection.OpenAsync();
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();

            try
            {
                int updatedCount;
                int insertedCount;

                // The temp table must exist before the bulk copy, and because #TimeSync is
                // session-scoped, every later command has to use this same connection.
                await using (var command = new SqlCommand(CreateTimeTempTableSql, connection, transaction))
                {
                    command.CommandTimeout = 300;
                    await command.ExecuteNonQueryAsync();
                }

                // The transaction must be passed here because the connection already has an open
                // transaction; TableLock locks only the staging table for the copy.
                using (var bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.TableLock, transaction))
                {
                    bulkCopy.DestinationTableName = "#TimeSync";
                    bulkCopy.BatchSize = 1000;
                    bulkCopy.BulkCopyTimeout = 300;

                    // Columns are mapped by name, so each name in TimeColumnNames must exist both
                    // in the DataTable and in #TimeSync.
                    foreach (var columnName in TimeColumnNames)
                    {
                        bulkCopy.ColumnMappings.Add(columnName, columnName);
                    }

                    await bulkCopy.WriteToServerAsync(CreateTimeDataTable(dtos));
                }

                // The update runs before the insert, so rows inserted in this call are not also
                // counted as updated.
                await using (var command = new SqlCommand(UpdateTimeSql, connection, transaction))
                {
                    command.CommandTimeout = 300;
                    updatedCount = await command.ExecuteNonQueryAsync();
                }

                await using (var command = new SqlCommand(InsertTimeSql, connection, transaction))
                {
                    command.CommandTimeout = 300;
                    insertedCount = await command.ExecuteNonQueryAsync();
                }

                await transaction.CommitAsync();
                _logger.LogInformation("Saved Time using set-based bulk sync: {UpdatedCount} updated, {InsertedCount} inserted", updatedCount, insertedCount);
            }
            catch (Exception ex)
            {
                // Rolling back first and then rethrowing through ExceptionDispatchInfo keeps the
                // original exception and its stack trace.
                await transaction.RollbackAsync();
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        private async Task<int> BulkInsertMissingRowsAsync(
            List<BulkSyncColumn> sourceColumns,
            IReadOnlyDictionary<string, string> insertSqlValues,
            IEntityType entityType,
            StoreObjectIdentifier storeObject,
            BulkSyncColumn keyColumn,
            string targetTableName,
            string tempTableName,
            SqlConnection connection,
            SqlTransaction transaction)
        {
            // Each source column is copied into the target column of the same name, read from the
            // temp table through alias S.
            var targetColumns = sourceColumns.Select(x => DelimitSyncIdentifier(x.ColumnName)).ToList();
            var sourceValues = sourceColumns.Select(x => "S." + DelimitSyncIdentifier(x.ColumnName)).ToList();

            // Each extra entry adds a target column whose value is a raw SQL expression, keyed by
            // entity property name. For example, a property mapped to column CreatedAt with the
            // value SYSUTCDATETIME() appends [CreatedAt] and that expression at matching list
            // positions.
            foreach (var valueSql in insertSqlValues)
            {
                var property = entityType.FindProperty(valueSql.Key)
                    ?? throw new InvalidOperationException($"Property {entityType.ClrType.Name}.{valueSql.Key} was not found.");
                var columnName = property.GetColumnName(storeObject)
                    ?? throw new InvalidOperationException($"Column for {entityType.ClrType.Name}.{valueSql.Key} was not found.");

                targetColumns.Add(DelimitSyncIdentifier(columnName));
                sourceValues.Add(valueSql.Value);
            }

            var keyName = DelimitSyncIdentifier(keyColumn.ColumnName);
            // Inserted rows are counted by OUTPUT into a table variable, and the final SELECT
            // supplies the scalar result. The NOT EXISTS test compares only the single key column,
            // so a temp row whose key already exists in the target is skipped.
            var sql = $"""
            DECLARE @InsertedRows TABLE ([Inserted] bit NOT NULL);

            INSERT INTO {targetTableName} (
                {string.Join(",\n    ", targetColumns)})
            OUTPUT CAST(1 AS bit) INTO @InsertedRows
            SELECT
                {string.Join(",\n    ", sourceValues)}
            FROM {tempTableName} S
            WHERE NOT EXISTS (
                SELECT 1
                FROM {targetTableName} T
                WHERE T.{keyName} = S.{keyName});

            SELECT COUNT(*) FROM @InsertedRows;
            """;

            await using var command = new SqlCommand(sql, connection, transaction);
            command.CommandTimeout = 300;
            // ExecuteScalarAsync returns the COUNT(*) from the last SELECT, which Convert turns
            // into the int result.
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }
    }
}
