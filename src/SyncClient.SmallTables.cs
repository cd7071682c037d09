/*
 * Pulls reference tables from the server through the shared HttpClient and writes them into the
 * local EF Core context, in two awaited sequences that each run one table sync after another. Most
 * tables go through generic helpers that take the DTO and entity types, a table or update-entry
 * name and a selector building the key values from each DTO. StoreSetup is handled inline: it is
 * fetched for this store and cash register, system settings the server no longer lists are deleted
 * with raw SQL, and the remaining rows are then matched and inserted or updated. The client,
 * context, mapper, logger, store id and cash register fields are shared by all these calls.
 */
using AutoMapper;
using Dtos;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Runs the first group of table syncs strictly in the order written, because each call is
        /// awaited before the next one starts.
        /// </summary>
        private async Task SyncSmallTables1()
        {
            LogSmallTableGroupStart("SyncSmallTables1");

            // The first three tables go through the empty-table helper with true as its flag,
            // while ProducerTypes below passes false.
            await SyncIfEmptyTable<BarcodeTypeDto, BarcodeType>("BarcodeTypes", true);
            await SyncIfEmptyTable<AccountTypeDto, AccountType>("AccountTypes", true);
            await SyncIfEmptyTable<WarehouseTypeDto, WarehouseType>("WarehouseTypes", true);
            // CauseGroups is queued under the same "Causes" update entry as the next call, and
            // downloaded from "CauseGroups".
            await SyncUpdatedTable<CauseGroupDto, CauseGroup>("Causes", dto => new object[] { dto.CauseGroupId }, true, false, "CauseGroups");
            await SyncUpdatedTable<CauseDto, Cause>("Causes", dto => new object[] { dto.CauseId });
            await SyncUpdatedTable<CurrencyDto, Currency>("Currencies", dto => new object[] { dto.CurrencyId }, false, false, null);
            // Currency rates are matched on a two-part key, so the selector returns CurrencyId and
            // RefCurrencyId in that order.
            await SyncUpdatedTable<CurrenciesRateDto, CurrenciesRate>("CurrenciesRates", dto => new object[] { dto.CurrencyId, dto.RefCurrencyId }, false, false, null);
            await SyncUpdatedTable<LanguageDto, Language>("Languages", dto => new object[] { dto.LanguageId }, false, false, null);
            await SyncUpdatedTable<CountryDto, Entities.Entities.Country>("Countries", dto => new object[] { dto.CountryId });
            // Company types are keyed by their Code value rather than by a numeric id.
            await SyncUpdatedTable<CompanyTypeDto, CompanyType>("CompanyTypes", dto => new object[] { dto.Code }, false, false, null);
            await SyncUpdatedTable<BankDto, Bank>("Banks", dto => new object[] { dto.BankId });
            // Companies, producers, producer lines and product families and subfamilies use the
            // external-id variant of the helper, each with false as its last argument.
            await SyncUpdatedTableByExternalId<CompanyDto, Company>("Companies", dto => new object[] { dto.CompanyId }, false);
            await SyncUpdatedTable<CurrencyDivisionDto, CurrencyDivision>("CurrencyDivisions", dto => new object[] { dto.CurrencyDivisionId });
            await SyncUpdatedTable<DiscountCauseDto, DiscountCause>("DiscountCauses", dto => new object[] { dto.DiscountCauseId });
            await SyncUpdatedTable<ReturnProductReasonDto, ReturnProductReason>("ReturnProductReasons", dto => new object[] { dto.ReturnProductReasonId });
            // ProducerTypes is first given to the empty-table helper and then, on the next line,
            // to the update helper with ProducerTypeId as key.
            await SyncIfEmptyTable<ProducerTypeDto, ProducerType>("ProducerTypes", false);
            await SyncUpdatedTable<ProducerTypeDto, ProducerType>("ProducerTypes", dto => new object[] { dto.ProducerTypeId });
            await SyncUpdatedTableByExternalId<ProducerDto, Producer>("Producers", dto => new object[] { dto.ProducerId }, false);
            await SyncUpdatedTableByExternalId<ProducerLineDto, ProducerLine>("ProducerLines", dto => new object[] { dto.ProducerLineId }, false);
            await SyncUpdatedTable<VatDto, Vat>("Vats", dto => new object[] { dto.VatId });
            await SyncUpdatedTable<CountryVatDto, CountryVat>("CountryVats", dto => new object[] { dto.CountryVatId });
            await SyncUpdatedTable<SizeClassDto, SizeClass>("SizeClasses", dto => new object[] { dto.SizeClassId });
            await SyncUpdatedTable<SizeDto, Size>("Sizes", dto => new object[] { dto.SizeId });
            await SyncUpdatedTableByExternalId<ProductFamilyDto, ProductFamily>("ProductFamilies", dto => new object[] { dto.ProductFamilyId }, false);
            await SyncUpdatedTable<FiscalExpenseTypeDto, FiscalExpenseType>("FiscalExpenseTypes", dto => new object[] { dto.FiscalExpenseTypeId });
            await SyncUpdatedTableByExternalId<ProductSubfamilyDto, ProductSubfamily>("ProductSubFamilies", dto => new object[] { dto.ProductSubfamilyId }, false);
            await SyncUpdatedTable<ProductTypeDto, ProductType>("ProductTypes", dto => new object[] { dto.ProductTypeId });
            await SyncUpdatedTable<SeasonalityDto, Entities.Entities.Seasonality>("Seasonalities", dto => new object[] { dto.SeasonalityId });
            await SyncUpdatedTable<SeasonDto, Season>("Seasons", dto => new object[] { dto.SeasonId });
            await SyncUpdatedTable<StoreBrandDto, StoreBrand>("StoreBrands", dto => new object[] { dto.StoreBrandId });
            await SyncUpdatedTable<StoreDto, Store>("Stores", dto => new object[] { dto.StoreId });
            await SyncUpdatedTable<StoreWarehouseDto, StoreWarehouse>("StoreWarehouses", dto => new object[] { dto.StoreWarehouseId });
            await SyncUpdatedTable<ColorGroupDto, ColorGroup>("ColorGroups", dto => new object[] { dto.ColorGroupId });
            await SyncUpdatedTable<ColorDto, Color>("Colors", dto => new object[] { dto.ColorId });
            // The key values and the property names are given as two parallel arrays, so the first
            // value (StoreId) pairs with "StoreId" and the second with "CashRegister"; reordering
            // one array without the other would mismatch them.
            await SyncUpdatedTableByCompositeKey<LicenseDto, License>("Licenses", dto => new object[] { dto.StoreId, dto.CashRegister }, new string[] { "StoreId", "CashRegister" }, false, false);
            await SyncAlternativeAddresses();
            await SyncUpdatedTable<StyleAttributeDto, StyleAttribute>("StyleAttributes", dto => new object[] { dto.AttributeId });
            await SyncUpdatedTable<ProductContainerTypeDto, ProductContainerType>("ProductContainerTypes", dto => new object[] { dto.ProductContainerTypeId });
            await SyncUpdatedTable<PosPaymentTypeDto, PosPaymentType>("PosPaymentTypes", dto => new object[] { dto.PosPaymentTypeId });
            await SyncUpdatedTable<PromotionTypeDto, PromotionType>("PromotionTypes", dto => new object[] { dto.PromotionTypeId });
            await SyncUpdatedCitiesTable();
            await SyncUpdatedTable<StoreProducerLineDto, StoreProducerLine>("StoreProducerLines", dto => new object[] { dto.StoreProducerLineId });
        }

        /// <summary>
        /// Runs the second group of table syncs in order, covering security users, roles and
        /// permissions, product attributes, store setup and accounting tables.
        /// </summary>
        private async Task SyncSmallTables2()
        {
            LogSmallTableGroupStart("SyncSmallTables2");
            // The security tables are keyed by their Oid value instead of a table-specific id
            // column.
            await SyncUpdatedTable<SecuritySystemUserDto, SecuritySystemUser>("SecuritySystemUser", dto => new object[] { dto.Oid }, false, false, null);
            await SyncUpdatedTable<SaleTargetDto, SaleTarget>("SaleTargets", dto => new object[] { dto.SaleTargetsId });

            await SyncUpdatedTable<SecuritySystemRoleDto, SecuritySystemRole>("SecuritySystemRole", dto => new object[] { dto.Oid }, false, false, null);
            // The update entry is "UsersToRoles" but a different table name is passed as the last
            // argument, with true in the fourth position.
            await SyncUpdatedTable<SecuritySystemUserUsersSecuritySystemRoleRoleDto, SecuritySystemUserUsersSecuritySystemRoleRole>("UsersToRoles", dto => new object[] { dto.Oid }
                , false, true, "SecuritySystemUserUsers_SecuritySystemRoleRoles");

            await SyncUpdatedTable<SecuritySystemPermissionsCategoryDto, SecuritySystemPermissionsCategory>("SecuritySystemPermissionsCategories", dto => new object[] { dto.CategoryId }, false, false, null);
            // Permissions and role permissions are synced in one call, each with its own selector
            // returning the DTO's Oid as key.
            await SyncUpdatedDependentTables<SecuritySystemPermissionDto, SecuritySystemPermission, SecuritySystemRolePermissionDto, SecuritySystemRolePermission>("SecuritySystemPermissions", "SecuritySystemRole_Permissions", dto => new object[] { dto.Oid }, dto => new object[] { dto.Oid }, false, false, true);

            await SyncUpdatedTable<SecuritySystemUserUsersStoreDto, SecuritySystemUserUsersStore>("UsersToStores", dto => new object[] { dto.Oid }
                , false, true, "SecuritySystemUserUsers_Stores");

            await SyncUpdatedTable<LinkageDto, Linkage>("Linkages", dto => new object[] { dto.LinkageId });
            await SyncUpdatedTable<ProductGroupDto, ProductGroup>("ProductGroups", dto => new object[] { dto.ProductGroupId });
            await SyncUpdatedTable<MaterialDto, Material>("Materials", dto => new object[] { dto.MaterialId });
            await SyncUpdatedTable<ThemeDto, Theme>("Themes", dto => new object[] { dto.ThemeId });
            await SyncUpdatedTable<EventDto, Event>("Events", dto => new object[] { dto.EventId });
            await SyncUpdatedTable<CompositionDto, Composition>("Compositions", dto => new object[] { dto.CompositionId });
            await SyncUpdatedTable<OriginCountryDto, OriginCountry>("OriginCountries", dto => new object[] { dto.OriginCountryId });
            // Store setup runs between the attribute tables and the customs codes; it catches and
            // logs its own exceptions, so a failure there does not stop the calls that follow.
            await SyncStoreSetup();
            await SyncUpdatedTable<CustomsCodeDto, CustomsCode>("CustomsCodes", dto => new object[] { dto.CustomsCodeId }, false, false, null);
            await SyncUpdatedTable<AccountantKeysCategoryDto, AccountantKeysCategory>("AccountantKeysCategories", dto => new object[] { dto.AccountantKeyCategoryId });
            await SyncUpdatedTable<AccountantKeyDto, AccountantKey>("AccountantKeys", dto => new object[] { dto.AccountantKeyId });
            await SyncUpdatedTable<MoneyMovementTypeDto, MoneyMovementType>("MoneyMovementTypes", dto => new object[] { dto.MoneyMovementTypeId });
        }

        private async Task SyncStoreSetup()
        {
            try
            {
                string tableName = "StoreSetup";
                // The update check is given the lowercase name "storesetup", while the SQL and the
                // log messages use "StoreSetup".
                if (IsTableUpdated(tableName.ToLower()))
                {
                    _logger.LogInformation("Getting StoreSetup");
                    // The request is filtered by the client's store id and cash register, so only
                    // setup rows for this till come back.
                    List<StoreSetupDto> dtos = await client.GetFromJsonAsync<List<StoreSetupDto>>($"StoreSetup?storeId={storeId}&cashregisterId={cashRegister}");
                    // לוג לבדיקה אם ה-DTO ריק
                    CheckDtos(dtos, tableName);

                    // --- המחיקה הקלאסית ---
                    if (dtos != null)
                    {
                        Console.WriteLine();
                        // A null ParameterName becomes an empty string so every entry can be bound
                        // as a SQL parameter.
                        List<object> parameterNames = dtos.Select(x => (object)(x.ParameterName ?? "")).ToList();
                        // Builds one numbered placeholder per name: three settings give
                        // "{0},{1},{2}", which ExecuteSqlRawAsync binds to the three values,
                        // keeping the names out of the SQL text. An empty list gives "''", so the
                        // statement reads NOT IN ('').
                        string placeholders = parameterNames.Count > 0
                            ? string.Join(",", parameterNames.Select((_, i) => $"{{{i}}}"))
                            : "''";
                        string sql = $"BEGIN TRANSACTION ";
                        // Only rows with IsSystemSetting=1 can be deleted here; other settings
                        // remain even when the server no longer sends them.
                        sql += $"DELETE FROM {tableName} WHERE ParameterName NOT IN ({placeholders}) AND IsSystemSetting=1  ";
                        sql += $"COMMIT TRANSACTION";
                        await _context.Database.ExecuteSqlRawAsync(sql, parameterNames.ToArray());
                        // אם יש צורך, שמור שינויים כעת
                        await _context.SaveChangesAsync();
                    }

                    foreach (StoreSetupDto dto in dtos)
                    {
                        int ParameterId = 0;
                        // Rows are matched on store, parameter name, parameter attribute and cash
                        // register together, so one parameter name can exist once for each
                        // attribute and each register.
                        var existing = await _context.Set<StoreSetup>()
                            .FirstOrDefaultAsync(x => x.StoreId == dto.StoreId && x.ParameterName == dto.ParameterName
                            && x.ParameterAttribute == dto.ParameterAttribute
                            && x.CashRegister == dto.CashRegister);
                        bool add = false;
                        if (existing == null)
                        {
                            existing = new StoreSetup();
                            add = true;
                        }
                        else
                        {
                            // The stored ParameterId is kept before mapping, because the mapper
                            // may write the DTO's value over it.
                            ParameterId = existing.ParameterId;
                        }
                        _mapper.Map(dto, existing);
                        if (add)
                        {
                            _context.Set<StoreSetup>().Add(existing);
                        }
                        else
                        {
                            // Restores the database ParameterId on an updated row after the
                            // mapping; new rows keep whatever the mapper set.
                            existing.ParameterId = ParameterId;
                        }
                    }
                    // --- חישוב ספירת שורות לפני שמירת השינויים ---
                    int addedCount = 0;
                    // Counting has to happen before SaveChangesAsync, because saving returns Added
                    // and Modified entries to Unchanged. Reading the entries runs change
                    // detection, so a row mapped with values identical to the stored ones stays
                    // Unchanged and is not counted as updated.
                    int updatedCount = 0;
                    // ספירת רשומות חדשות
                    addedCount = _context.ChangeTracker.Entries<StoreSetup>()
                        .Count(e => e.State == EntityState.Added);
                    // ספירת רשומות מעודכנות
                    updatedCount = _context.ChangeTracker.Entries<StoreSetup>()
                        .Count(e => e.State == EntityState.Modified);
                    // --- סוף ספירת שורות ---
                    // אנחנו עושים מחיקה ואז עדכון - אם יש התנגשויות בינהם
                    await _context.Database.OpenConnectionAsync();   // אם סגור
                    // The connection is opened explicitly before saving so it stays open until the
                    // finally block closes it.
                    try
                    {
                        await _context.SaveChangesAsync();
                    }
                    finally
                    {
                        await _context.Database.CloseConnectionAsync();  // תמיד מומלץ לשחרר
                        // Clearing the tracker detaches every StoreSetup entity, so later syncs on
                        // the same context start without them even when the save failed.
                        _context.ChangeTracker.Clear();
                    }
                    _logger.LogInformation("Saved changes for {TableName}: {AddedCount} added, {UpdatedCount} updated",
                                       tableName, addedCount, updatedCount);
                }

            }
            catch (Exception err)
            {
                // The exception is logged and not rethrown, which lets SyncSmallTables2 continue
                // with the next table.
                _logger.LogError($"Error with exception: {err}");
            }
        }
    }
}
