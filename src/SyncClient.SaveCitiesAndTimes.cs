/*
 * Pushes lists of city and time DTOs into the local SQL Server database by staging them in a temp
 * table and then applying set-based SQL. Each save method takes only the connection string from
 * the EF context and opens its own SqlConnection and transaction. It does this because a
 * #-prefixed temp table exists only in the session that created it, so the create, bulk copy,
 * update and insert must all run on that one connection. The steps run in a fixed order: create
 * the temp table, bulk copy, update, insert with IDENTITY_INSERT on, then commit. Any failure
 * rolls back the transaction and rethrows to the caller.
 */
using AutoMapper;
using Dtos;
using Entities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SyncClient;

public partial class SyncClient
{
    /// <summary>
    /// Merges the city DTOs into dbo.Cities in one transaction; an empty list still runs every
    /// step, and the update and insert then report zero rows.
    /// </summary>
    private async Task SaveCitiesAsync(List<CityDto> dtos)
    {
        _logger.LogInformation("Saving Cities using set-based bulk sync: {Count} rows", dtos.Count);

        // No EF change tracking is used here; the context only supplies the connection string.
        var connectionString = _context.Database.GetConnectionString()
            ?? throw new InvalidOperationException("Local database connection string is not configured.");

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        // BeginTransactionAsync returns a DbTransaction, so each command casts it to
        // SqlTransaction, because SqlClient rejects commands on this connection that are not
        // enlisted in the pending transaction.
        await using var transaction = await connection.BeginTransactionAsync();
        // Records whether IDENTITY_INSERT is currently on, so the catch block knows whether to
        // switch it off before rolling back.
        var identityInsertEnabled = false;

        try
        {
            await using (var createTempCommand = new SqlCommand(CreateCitiesTempTableSql, connection, (SqlTransaction)transaction))
            {
                createTempCommand.CommandTimeout = 300;
                await createTempCommand.ExecuteNonQueryAsync();
            }

            // TableLock locks only the temp table, which no other session can see, and rows are
            // sent in batches of cityBatchSize.
            using (var bulkCopy = new SqlBulkCopy(
                connection,
                SqlBulkCopyOptions.TableLock,
                (SqlTransaction)transaction)
            {
                DestinationTableName = "#CitiesSync",
                BatchSize = cityBatchSize,
                BulkCopyTimeout = 300
            })
            {
                // Columns are mapped by name, so the DataTable's column order need not match the
                // temp table's.
                foreach (var columnName in CityColumnNames)
                    bulkCopy.ColumnMappings.Add(columnName, columnName);

                await bulkCopy.WriteToServerAsync(CreateCityDataTable(dtos));
            }

            int updatedCount;
            // ExecuteNonQueryAsync returns the number of rows affected, which is used only for the
            // log message.
            await using (var updateCommand = new SqlCommand(UpdateCitiesSql, connection, (SqlTransaction)transaction))
            {
                updateCommand.CommandTimeout = 300;
                updatedCount = await updateCommand.ExecuteNonQueryAsync();
            }

            // SQL Server accepts explicit values in an identity column only while IDENTITY_INSERT
            // is on, so the insert can keep the incoming ids.
            await using (var identityOnCommand = new SqlCommand("SET IDENTITY_INSERT dbo.Cities ON", connection, (SqlTransaction)transaction))
            {
                identityOnCommand.CommandTimeout = 300;
                await identityOnCommand.ExecuteNonQueryAsync();
                identityInsertEnabled = true;
            }

            int insertedCount;
            await using (var insertCommand = new SqlCommand(InsertCitiesSql, connection, (SqlTransaction)transaction))
            {
                insertCommand.CommandTimeout = 300;
                insertedCount = await insertCommand.ExecuteNonQueryAsync();
            }

            // This is switched off before the commit because a session may have IDENTITY_INSERT on
            // for just one table at a time.
            await using (var identityOffCommand = new SqlCommand("SET IDENTITY_INSERT dbo.Cities OFF", connection, (SqlTransaction)transaction))
            {
                identityOffCommand.CommandTimeout = 300;
                await identityOffCommand.ExecuteNonQueryAsync();
                identityInsertEnabled = false;
            }

            await transaction.CommitAsync();

            _logger.LogInformation(
                "Saved Cities using set-based bulk sync: {UpdatedCount} updated, {InsertedCount} inserted",
                updatedCount,
                insertedCount);
        }
        catch (Exception)
        {
            if (identityInsertEnabled)
            {
                // Errors here are swallowed so the rollback and the rethrow of the original
                // exception still run.
                try
                {
                    await using var identityOffCommand = new SqlCommand("SET IDENTITY_INSERT dbo.Cities OFF", connection, (SqlTransaction)transaction);
                    identityOffCommand.CommandTimeout = 300;
                    await identityOffCommand.ExecuteNonQueryAsync();
                }
                catch
                {
                }
            }

            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Follows the same staging flow as SaveCitiesAsync, for dbo.Times through #TimesSync, on its
    /// own connection and transaction.
    /// </summary>
    private async Task SaveTimesAsync(List<TimeDto> dtos)
    {
        _logger.LogInformation("Saving Times using set-based bulk sync: {Count} rows", dtos.Count);

        var connectionString = _context.Database.GetConnectionString()
            ?? throw new InvalidOperationException("Local database connection string is not configured.");

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            await using (var createTempCommand = new SqlCommand(CreateTimeTempTableSql, connection, (SqlTransaction)transaction))
            {
                createTempCommand.CommandTimeout = 300;
                await createTempCommand.ExecuteNonQueryAsync();
            }

            using (var bulkCopy = new SqlBulkCopy(
                connection,
                SqlBulkCopyOptions.TableLock ,
                (SqlTransaction)transaction)
            {
                DestinationTableName = "#TimesSync",
                BatchSize = cityBatchSize,
                BulkCopyTimeout = 300
            })
            {
                foreach (var columnName in TimeColumnNames)
                    bulkCopy.ColumnMappings.Add(columnName, columnName);

                await bulkCopy.WriteToServerAsync(CreateTimeDataTable(dtos));
            }

            // The later commands and the commit are declared inside this block, and their using
            // declarations dispose them when the block ends.
            await using (var updateCommand = new SqlCommand(UpdateTimeSql, connection, (SqlTransaction)transaction))
            {
                updateCommand.CommandTimeout = 300;
                var updatedCount = await updateCommand.ExecuteNonQueryAsync();

                await using var identityOnCommand = new SqlCommand("SET IDENTITY_INSERT dbo.Times ON", connection, (SqlTransaction)transaction);
                identityOnCommand.CommandTimeout = 300;
                await identityOnCommand.ExecuteNonQueryAsync();
                
                await using var insertCommand = new SqlCommand(InsertTimeSql, connection, (SqlTransaction)transaction);
                insertCommand.CommandTimeout = 300;
                var insertedCount = await insertCommand.ExecuteNonQueryAsync();

                await using var identityOffCommand = new SqlCommand("SET IDENTITY_INSERT dbo.Times OFF", connection, (SqlTransaction)transaction);
                identityOffCommand.CommandTimeout = 300;
                await identityOffCommand.ExecuteNonQueryAsync();

                await transaction.CommitAsync();

                _logger.LogInformation(
                    "Saved Times using set-based bulk sync: {UpdatedCount} updated, {InsertedCount} inserted",
                    updatedCount,
                    insertedCount);
            }
        }
        catch (Exception)
        {
            // Undoes all work in this transaction, including the rows bulk-copied into the temp
            // table, and then rethrows.
            await transaction.RollbackAsync();
            throw;
        }
    }
}
