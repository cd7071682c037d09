/*
 * Pulls reference and lookup tables from the sync web service into the local database, one table
 * at a time and in a fixed order. Most tables go through the shared SyncUpdatedTable call. The
 * time table, tile menu styles and voucher generators have their own download-and-save paths.
 * These paths check a table's lowercase name against the update list and mark it once it has been
 * written. The static tables at the end give the column names, per-property overrides and key maps
 * used when rows are written or keys are translated.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using AutoMapper;
using Dtos;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Each table is awaited before the next starts, so tables run strictly one after another
        /// in the order listed. A table later in the list can rely on the ones above it having been
        /// attempted first. The time table is handled by its own method in the middle of the
        /// sequence rather than by SyncUpdatedTable.
        /// </summary>
        private async Task SyncSmallTables3()
        {
            LogSmallTableGroupStart(nameof(SyncSmallTables3));
            await this.SyncUpdatedTable<ZoneDto, Zone>("Zones", dto => new object[] { dto.ZoneId });
            await this.SyncUpdatedTable<UnitsOfMeasureDto, UnitsOfMeasure>("UnitsOfMeasure", dto => new object[] { dto.UnitOfMeasureId });
            await this.SyncUpdatedTable<CustomResourceDto, CustomResource>("CustomResources", dto => new object[] { dto.Id });
            await this.SyncUpdatedTable<AttachmentTypeDto, AttachmentType>("AttachmentTypes", dto => new object[] { dto.AttachmentTypeId });
            await this.SyncUpdatedTable<ClinicalParameterDto, ClinicalParameter>("ClinicalParameters", dto => new object[] { dto.ClinicalParameterId });
            await this.SyncUpdatedTable<CountryVatRuleDto, CountryVatRule>("CountryVatRules", dto => new object[] { dto.CountryVatRuleId });
            await this.SyncUpdatedTable<PurchaseOrderTypeDto, PurchaseOrderType>("PurchaseOrderTypes", dto => new object[] { dto.PurchaseOrderTypeId });
            await this.SyncUpdatedTable<OrderTypeDto, OrderType>("OrderTypes", dto => new object[] { dto.OrderTypeId });
            await this.SyncUpdatedTable<FidelityRedemptionTypeDto, FidelityRedemptionType>("FidelityRedemptionTypes", dto => new object[] { dto.FidelityRedemptionTypeId });
            await this.SyncUpdatedTable<FidelityRedemptionRuleDto, FidelityRedemptionRule>("FidelityRedemptionRules", dto => new object[] { dto.FidelityRedemptionRuleId });
            await this.SyncUpdatedTable<FidelityCardTypeDto, FidelityCardType>("FidelityCardTypes", dto => new object[] { dto.FidelityCardTypeId });
            await this.SyncUpdatedTable<PurchaseOrderStateDto, PurchaseOrderState>("PurchaseOrderStates", dto => new object[] { dto.PurchaseOrderStateId });
            await this.SyncUpdatedTable<PaymentTypeDto, PaymentType>("PaymentTypes", dto => new object[] { dto.PaymentTypeId });
            await this.SyncUpdatedTable<InvoiceNumberRuleDto, InvoiceNumberRule>("InvoiceNumberRules", dto => new object[] { dto.InvoiceNumberRuleId });
            await this.SyncUpdatedTable<FeatureDto, Feature>("Features", dto => new object[] { dto.FeatureId });
            await this.SyncUpdatedTable<FeatureValueDto, FeatureValue>("FeatureValues", dto => new object[] { dto.FeatureValueId });
            await this.SyncUpdatedTable<DefaultCauseDto, DefaultCause>("DefaultCauses", dto => new object[] { dto.DefaultCauseId });
            await this.SyncUpdatedTable<LabelTypeDto, LabelType>("LabelTypes", dto => new object[] { dto.IdLabelType });
            await this.SyncUpdatedTable<GoodsAppearanceDto, GoodsAppearance>("GoodsAppearances", dto => new object[] { dto.GoodAppearanceId });
            await this.SyncUpdatedTable<ClusterCategoryDto, ClusterCategory>("ClusterCategories", dto => new object[] { dto.ClusterCategoryId });
            await this.SyncUpdatedTable<StoreClusterDto, StoreCluster>("StoreClusters", dto => new object[] { dto.StoreClusterId });
            // The first argument is the name checked against the update list; the rows are
            // downloaded from StoreClusterDetails and written there. Details are therefore
            // pulled whenever store clusters change, after the clusters have been written.
            await this.SyncUpdatedTable<StoreClusterDetailDto, StoreClusterDetail>("StoreClusters", dto => new object[] { dto.StoreClusterDetailId }, controllerName: "StoreClusterDetails");
            await this.SyncUpdatedTable<ContactClusterDto, ContactCluster>("ContactClusters", dto => new object[] { dto.ContactClusterId });
            await this.SyncUpdatedTable<CarrierDto, Carrier>("Carriers", dto => new object[] { dto.CarrierId });
            await this.SyncUpdatedTable<ReportDto, Report>("Reports", dto => new object[] { dto.ReportId });
            await this.SyncUpdatedTable<ReportParameterDto, ReportParameter>("ReportParameters", dto => new object[] { dto.ReportParameterId });
            await SyncUpdatedTimeTable();
            await this.SyncUpdatedTable<ProductAttributes0Dto, ProductAttributes0>("ProductAttributes0", dto => new object[] { dto.ProductAttribute0Id });
            await this.SyncUpdatedTable<ProductAttributes1Dto, ProductAttributes1>("ProductAttributes1", dto => new object[] { dto.ProductAttribute1Id });
            await this.SyncUpdatedTable<ProductAttributes2Dto, ProductAttributes2>("ProductAttributes2", dto => new object[] { dto.ProductAttribute2Id });
            await this.SyncUpdatedTable<ProductAttributes3Dto, ProductAttributes3>("ProductAttributes3", dto => new object[] { dto.ProductAttribute3Id });
            await this.SyncUpdatedTable<ProductAttributes4Dto, ProductAttributes4>("ProductAttributes4", dto => new object[] { dto.ProductAttribute4Id });
            await this.SyncUpdatedTable<ProductAttributes5Dto, ProductAttributes5>("ProductAttributes5", dto => new object[] { dto.ProductAttribute5Id });
            await this.SyncUpdatedTable<ProductAttributes6Dto, ProductAttributes6>("ProductAttributes6", dto => new object[] { dto.ProductAttribute6Id });
            await this.SyncUpdatedTable<ProductAttributes7Dto, ProductAttributes7>("ProductAttributes7", dto => new object[] { dto.ProductAttribute7Id });
            await this.SyncUpdatedTable<ProductAttributes8Dto, ProductAttributes8>("ProductAttributes8", dto => new object[] { dto.ProductAttribute8Id });
            await this.SyncUpdatedTable<ProductAttributes9Dto, ProductAttributes9>("ProductAttributes9", dto => new object[] { dto.ProductAttribute9Id });
        }

        /// <summary>
        /// Syncs the prescriber and clinical status tables, and first makes sure the update list
        /// has been loaded.
        /// </summary>
        private async Task SyncPostLayoutSmallTables()
        {
            // An empty updatedTableNames is taken to mean the update list has not been fetched
            // yet, so GetTableUpdates is called before either table is synced.
            if (updatedTableNames.Count == 0)
                await GetTableUpdates(); // Fallback: getUpdates non ancora chiamata

            await this.SyncUpdatedTable<PrescriberDto, Prescriber>("Prescribers", dto => new object[] { dto.PrescriberId });
            // ClinicalStatus goes through SyncInBigModifyTime instead of SyncUpdatedTable, with
            // ModifyTime given as the selector for the change timestamp.
            await this.SyncInBigModifyTime<ClinicalStatusDto, ClinicalStatus>("ClinicalStatus", dto => new object[] { dto.ClinicalStatusId }, c => c.ModifyTime, false);
        }
        /// <summary>
        /// Decides whether to pull the time table and catches and logs any failure, so an error
        /// here does not stop the tables that follow it in SyncSmallTables3.
        /// </summary>
        private async Task SyncUpdatedTimeTable()
        {
            try
            {
                // Lowercase to match the form used with IsTableUpdated and MarkTableAsUpdated
                // elsewhere in this class, such as "vouchergenerators".
                string normalizedTableName = "time";
                // When the configured endpoint equals this one value, the time table is pulled on
                // every run without checking the update list, and it is never marked as updated.
                if (_configuration["SyncWebApiEndpoint"] == "https://203.0.113.24:5001/api/")
                {
                    // This installation always pulls the time table, since its pull differs
                    // from the other installations (more data)
                    await SyncInTime();
                    return;
                }

                if (IsTableUpdated(normalizedTableName))
                {
                    await SyncInTime();
                    // Runs only after SyncInTime returned without throwing. If the download or
                    // save fails, the exception skips this line and the table stays flagged for
                    // the next run.
                    await MarkTableAsUpdated(normalizedTableName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }

        }
        /// <summary>
        /// Downloads every time row and bulk-saves it. It is called only from SyncUpdatedTimeTable.
        /// </summary>
        private async Task SyncInTime()
        {
            try
            {
                _logger.LogInformation("Getting Time");
                List<TimeDto> dtos = await GetBigDtos<TimeDto, Entities.Entities.Time>("Time", false);
                CheckDtos(dtos, "Time");
                // An empty download returns normally without calling BulkSaveTimeAsync, so the
                // caller still marks the table as updated even though nothing was written.
                if (dtos.Count == 0)
                    return;

                await BulkSaveTimeAsync(dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading Time");
                // Rethrown so SyncUpdatedTimeTable does not mark the table as updated.
                throw;
            }
        }
        /// <summary>
        /// Builds an in-memory DataTable whose 18 columns have the same names, in the same order,
        /// as TimeColumnNames. Year, Month and Week are typed as DateTime, not int.
        /// </summary>
        private static DataTable CreateTimeDataTable(IEnumerable<TimeDto> dtos)
        {
            var table = new DataTable();

            table.Columns.Add("PK_Date", typeof(DateTime));
            table.Columns.Add("Date_Name", typeof(string));
            table.Columns.Add("Year", typeof(DateTime));
            table.Columns.Add("Year_Name", typeof(string));
            table.Columns.Add("Month", typeof(DateTime));
            table.Columns.Add("Month_Name", typeof(string));
            table.Columns.Add("Week", typeof(DateTime));
            table.Columns.Add("Week_Name", typeof(string));
            table.Columns.Add("Day_Of_Year", typeof(int));
            table.Columns.Add("Day_Of_Year_Name", typeof(string));
            table.Columns.Add("Day_Of_Month", typeof(int));
            table.Columns.Add("Day_Of_Month_Name", typeof(string));
            table.Columns.Add("Day_Of_Week", typeof(int));
            table.Columns.Add("Day_Of_Week_Name", typeof(string));
            table.Columns.Add("Week_Of_Year", typeof(int));
            table.Columns.Add("Week_Of_Year_Name", typeof(string));
            table.Columns.Add("Month_Of_Year", typeof(int));
            table.Columns.Add("Month_Of_Year_Name", typeof(string));

            foreach (var dto in dtos)
            {
                // Rows.Add matches values to columns by position, so the argument order must
                // follow the column order above. PkDate is added as is, while every other value
                // goes through ToDbValue. For example, a dto whose DayOfWeek is null gets
                // DBNull.Value in Day_Of_Week.
                table.Rows.Add(
                    dto.PkDate,
                    ToDbValue(dto.DateName),
                    ToDbValue(dto.Year),
                    ToDbValue(dto.YearName),
                    ToDbValue(dto.Month),
                    ToDbValue(dto.MonthName),
                    ToDbValue(dto.Week),
                    ToDbValue(dto.WeekName),
                    ToDbValue(dto.DayOfYear),
                    ToDbValue(dto.DayOfYearName),
                    ToDbValue(dto.DayOfMonth),
                    ToDbValue(dto.DayOfMonthName),
                    ToDbValue(dto.DayOfWeek),
                    ToDbValue(dto.DayOfWeekName),
                    ToDbValue(dto.WeekOfYear),
                    ToDbValue(dto.WeekOfYearName),
                    ToDbValue(dto.MonthOfYear),
                    ToDbValue(dto.MonthOfYearName)
                );
            }

            return table;
        }

        /// <summary>
        /// Turns a null into DBNull.Value, the marker a DataTable uses for a missing value. For a
        /// nullable value type with no value, the "is null" test is also true. Any other value is
        /// returned boxed, unchanged.
        /// </summary>
        private static object ToDbValue<T>(T? value)
        {
            return value is null
                ? DBNull.Value
                : value;
        }
        private async Task SyncTileMenuCategory()
        {
            await this.SyncUpdatedTable<TileMenuCategoryDto, TileMenuCategory>("TileMenuCategories", dto => new object[] { dto.TileMenuCategoryId });
        }


        private async Task SyncTileMenuStyle()
        {
            // When the service reports TileMenuStyles as updated, every row is deleted before the
            // pull, so a failed download leaves the table empty rather than holding the previous
            // styles; it stays unmarked and is pulled again on the next run.
            await this.SyncUpdatedTable<TileMenuStyleDto, TileMenuStyle>("TileMenuStyles", dto => new object[] { dto.TileMenuStyleId }, deleteTableBeforeInsert: true);
        }


        /// <summary>
        /// Unlike SyncTileMenuStyle, this does not consult the update list and runs on every call.
        /// It downloads only the styles for this store and cash register, named in the query
        /// string.
        /// </summary>
        private async Task SyncTileMenuStyleMultimarca()
        {
            string tableName = "TileMenuStyles";
            try
            {
                _logger.LogInformation("Getting " + tableName);

                List<TileMenuStyleDto> dtos = await client.GetFromJsonAsync<List<TileMenuStyleDto>>(tableName + $"?storeId={storeId}&cashregisterId={cashRegister}");
                // If the request throws, the catch below logs it and the delete is never reached.
                CheckDtos(dtos, tableName);
                // The old rows are deleted only once the download has succeeded, so a failed
                // download leaves the previous styles in place.
                await _context.TileMenuStyles.ExecuteDeleteAsync();
                // Foreign keys in the downloaded DTOs are translated to local keys before the
                // upsert. If this step or the upsert throws after the delete has run, the error is
                // logged and the table is left emptied.
                await ReplaceDtoExternalKeysWithInternalKeys<TileMenuStyleDto, TileMenuStyle>(dtos, false, true);
                await this.UpsertDtos<TileMenuStyleDto, TileMenuStyle>(
                        tableName, dto => new object[] { dto.TileMenuStyleId }, true, dtos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error downloading " + tableName);
            }
        }

        /// <summary>
        /// Pulls voucher generators for this store and cash register, but only when
        /// "vouchergenerators" is on the update list.
        /// </summary>
        private async Task SyncVoucherGenerationsMultimarca()
        {
            // Evaluates to "VoucherGenerators", which is used as the request path and upsert name.
            // Its lowercase form is used for the update check and the mark.
            string tableName = nameof(VoucherGenerator) + "s";
            if (IsTableUpdated(tableName.ToLower()))
            {
                try
                {
                    _logger.LogInformation("Getting " + tableName);

                    List<VoucherGeneratorDto> dtos = await client.GetFromJsonAsync<List<VoucherGeneratorDto>>(tableName + $"?storeId={storeId}&cashregisterId={cashRegister}");
                    CheckDtos(dtos, tableName);
                    await ReplaceDtoExternalKeysWithInternalKeys<VoucherGeneratorDto, VoucherGenerator>(dtos, false, true);
                    await this.UpsertDtos<VoucherGeneratorDto, VoucherGenerator>(
                            tableName, dto => new object[] { dto.VoucherGeneratorId }, true, dtos);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error downloading " + tableName);

                    // Writing the application log can also fail, so that failure is caught on its
                    // own. The table is left unmarked, so the next run retries it.
                    try
                    {
                        // The application log entry is recorded under the name SyncInByExternalId
                        // and carries the table name and the exception message.
                        await WriteApplicationLogAsync(
                            nameof(SyncInByExternalId),
                            tableName,
                            "Error during SyncIn for " + tableName + ": " + GetExceptionMessage(ex),
                            false);
                    }
                    catch (Exception innerEx)
                    {
                        _logger.LogError(innerEx, "Error writing ApplicationLog for " + tableName);
                    }

                    // Returning here skips MarkTableAsUpdated below.
                    return;
                }
                // Reached only when the download and upsert succeeded.
                await MarkTableAsUpdated(tableName.ToLower());
            }
        }
        /// <summary>
        /// Keyed by DTO property name and matched case-insensitively, so "defaultSupplierId" also
        /// finds the entry. Here it ties DefaultSupplierId to the Company entity type.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Type> ForeignKeyEntityOverrides =
            new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "DefaultSupplierId", typeof(Company) }
            };
        /// <summary>
        /// Holds what is needed to translate one foreign-key property of a DTO: the DTO property,
        /// the entity it points to, that entity's key name and type, and lookup tables in both
        /// directions.
        /// </summary>
        private sealed class DtoForeignKeyMapping
        {
            public PropertyInfo DtoProperty { get; init; } = null!;
            public Type EntityType { get; init; } = null!;
            public string? PrimaryKeyPropertyName { get; init; }
            public Type? PrimaryKeyPropertyType { get; init; }

            /// <summary>
            /// Uses an ordinal comparer, so external codes are case-sensitive: "a1" and "A1" are
            /// separate keys.
            /// </summary>
            public Dictionary<string, object> InternalKeysByExternalCode { get; set; } =
                new(StringComparer.Ordinal);

            /// <summary>
            /// Keys are boxed objects compared with default equality, so a boxed int 5 and a boxed
            /// long 5 do not match. Keys must be added and looked up with the same CLR type.
            /// </summary>
            public Dictionary<object, string> ExternalCodesByInternalKey { get; set; } =
                new();
        }

        /// <summary>
        /// Readonly record structs compare by value. Each one simply carries the counters from one
        /// contact page or one bulk upsert.
        /// </summary>
        private readonly record struct ContactSyncPageResult(int ContactsAdded, int ContactsUpdated, int FidelityCardsAdded, int FidelityCardsUpdated);
        private readonly record struct BulkUpsertResult(int Added, int Updated);
        /// <summary>
        /// Contact columns left out of bulk updates, matched case-insensitively. TransferTime is
        /// also in ContactInsertSqlValues, so it is set when a row is inserted but not changed when
        /// a row is updated.
        /// </summary>
        private static readonly HashSet<string> ContactPropertiesExcludedFromBulkUpdate =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "FullName1",
                "FullName2",
                "TransferTime"
            };

        /// <summary>
        /// Maps a contact column to a SQL expression used in place of a value on insert. GETDATE()
        /// gives the SQL Server clock at the moment the insert runs.
        /// </summary>
        private static readonly Dictionary<string, string> ContactInsertSqlValues =
            new(StringComparer.OrdinalIgnoreCase)
            {
                { "TransferTime", "GETDATE()" }
            };

        /// <summary>
        /// Shared, empty case-insensitive set and map with the same comparers as the contact ones,
        /// available where a table has no excluded columns and no SQL insert values.
        /// </summary>
        private static readonly HashSet<string> EmptyPropertySet =
            new(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> EmptyInsertSqlValues =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Five column names for the city table, in this order.
        /// </summary>
        private static readonly string[] CityColumnNames =
        {
            "CityId",
            "Code",
            "Name",
            "RegionCode",
            "CountryId"
        };

        /// <summary>
        /// Same 18 names in the same order as the columns built in CreateTimeDataTable.
        /// </summary>
        private static readonly string[] TimeColumnNames =
        {
            "PK_Date",
            "Date_Name",
            "Year",
            "Year_Name",
            "Month",
            "Month_Name",
            "Week",
            "Week_Name",
            "Day_Of_Year",
            "Day_Of_Year_Name",
            "Day_Of_Month",
            "Day_Of_Month_Name",
            "Day_Of_Week",
            "Day_Of_Week_Name",
            "Week_Of_Year",
            "Week_Of_Year_Name",
            "Month_Of_Year",
            "Month_Of_Year_Name"
        };
        /// <summary>
        /// Looks up a local style id in the map and throws a plain Exception when it is missing;
        /// there is no fallback value. Example: with map {3→17}, id 3 returns 17, while id 4 throws
        /// "Missing or invalid ExternalCode for local StyleId 4 in" followed by the source.
        /// </summary>
        internal static int GetMappedId(Dictionary<int, int> map, int localStyleId, string source)
        {
            if (!map.TryGetValue(localStyleId, out int result))
                throw new Exception(
                    $"Missing or invalid ExternalCode for local StyleId {localStyleId} in {source}."
                );

            return result;
        }
        /// <summary>
        /// Performs the same lookup, with the same exception and message, as GetMappedId; source
        /// only appears in the error text.
        /// </summary>
        internal static int RemapLocalStyleToHqStyle(Dictionary<int, int> map, int localStyleId, string source)
        {
            if (!map.TryGetValue(localStyleId, out int result))
                throw new Exception(
                    $"Missing or invalid ExternalCode for local StyleId {localStyleId} in {source}."
                );

            return result;
        }
    }
}
