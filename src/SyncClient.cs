/*
 * Holds the sync client that talks to a sync web API over an authenticated HTTP client and drives
 * inbound and outbound synchronization runs for one store database. The constructor builds the
 * HTTP client from configuration and reads the store id and cash register from the local
 * database's extended properties. StartSyncIn, SyncOutPos and SyncOutSS each run a fixed sequence
 * of per-table steps, choosing a branch through IsStoreMultimarcaAsync. The class also holds SQL
 * text for temp-table based upserts of the Cities and Time tables, and a case-insensitive
 * table-name map shared across the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.SqlServer;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;

using System.Net;
using System.Net.Http.Json;
using Dtos;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NLog.Extensions.Logging;
using AutoMapper;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.Data.Common;
using System.Data;

namespace SyncClient
{
    public partial class SyncClient
    {
        const int top = 1000;
        private const int priceListDetailsBatchSize = 10000;
        private const int productImagesBatchSize = 100;
        private const int productImagesDeleteBatchSize = 1000;
        private const int productImageIconBatchSize = 1000;
        private readonly HttpClient client;
        private readonly AppDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly IMapper _mapper;
        private readonly ILogger _logger;
        /// <summary>
        /// Stay null until GetStoreAndCashRegister finds a matching extended property, and stay
        /// null if the property is absent or reading it fails.
        /// </summary>
        public int? storeId = null;
        public int? cashRegister = null;
        const int cityBatchSize = 5000;
        /// <summary>
        /// A single # prefix makes this a session-scoped SQL Server temp table, so creating it,
        /// loading it and running the update and insert must all happen on one open connection. The
        /// CityId primary key makes a load with a duplicate id fail.
        /// </summary>
        private const string CreateCitiesTempTableSql = @"
CREATE TABLE #CitiesSync (
    [CityId] int NOT NULL PRIMARY KEY,
    [Code] varchar(50) NULL,
    [Name] nvarchar(100) NULL,
    [RegionCode] varchar(5) NULL,
    [CountryId] int NOT NULL
);";

        /// <summary>
        /// The EXISTS (SELECT ... EXCEPT SELECT ...) test is true only when at least one column
        /// differs, and EXCEPT treats two NULLs as equal. For example, Code NULL in both tables
        /// with the other columns the same gives an empty EXCEPT, so the row is not rewritten. Code
        /// NULL in the table and 'X' in the temp table gives one row, so it is updated.
        /// </summary>
        private const string UpdateCitiesSql = @"
UPDATE C
SET
    C.[Code] = CS.[Code],
    C.[Name] = CS.[Name],
    C.[RegionCode] = CS.[RegionCode],
    C.[CountryId] = CS.[CountryId]
FROM dbo.[Cities] C
JOIN #CitiesSync CS ON CS.[CityId] = C.[CityId]
WHERE EXISTS (
    SELECT C.[Code], C.[Name], C.[RegionCode], C.[CountryId]
    EXCEPT
    SELECT CS.[Code], CS.[Name], CS.[RegionCode], CS.[CountryId]);";

        /// <summary>
        /// Adds only city ids not yet in the table. Together with the update this acts as an upsert
        /// that never deletes cities missing from the temp table.
        /// </summary>
        private const string InsertCitiesSql = @"
INSERT INTO dbo.[Cities] (
    [CityId],
    [Code],
    [Name],
    [RegionCode],
    [CountryId])
SELECT
    CS.[CityId],
    CS.[Code],
    CS.[Name],
    CS.[RegionCode],
    CS.[CountryId]
FROM #CitiesSync CS
WHERE NOT EXISTS (
    SELECT 1
    FROM dbo.[Cities] C
    WHERE C.[CityId] = CS.[CityId]);";
        /// <summary>
        /// Session-scoped temp table keyed by PK_Date, so one date may appear only once per load.
        /// </summary>
        private const string CreateTimeTempTableSql = @"
CREATE TABLE #TimeSync (
    [PK_Date] datetime NOT NULL PRIMARY KEY,
    [Date_Name] nvarchar(50) NULL,
    [Year] datetime NULL,
    [Year_Name] nvarchar(50) NULL,
    [Month] datetime NULL,
    [Month_Name] nvarchar(50) NULL,
    [Week] datetime NULL,
    [Week_Name] nvarchar(50) NULL,
    [Day_Of_Year] int NULL,
    [Day_Of_Year_Name] nvarchar(50) NULL,
    [Day_Of_Month] int NULL,
    [Day_Of_Month_Name] nvarchar(50) NULL,
    [Day_Of_Week] int NULL,
    [Day_Of_Week_Name] nvarchar(50) NULL,
    [Week_Of_Year] int NULL,
    [Week_Of_Year_Name] nvarchar(50) NULL,
    [Month_Of_Year] int NULL,
    [Month_Of_Year_Name] nvarchar(50) NULL
);";

        /// <summary>
        /// Unlike the cities update, there is no difference check, so every matching date row is
        /// rewritten on each run even when its values are unchanged.
        /// </summary>
        private const string UpdateTimeSql = @"
UPDATE T
SET
    T.[Date_Name] = RT.[Date_Name],
    T.[Year] = RT.[Year],
    T.[Year_Name] = RT.[Year_Name],
    T.[Month] = RT.[Month],
    T.[Month_Name] = RT.[Month_Name],
    T.[Week] = RT.[Week],
    T.[Week_Name] = RT.[Week_Name],
    T.[Day_Of_Year] = RT.[Day_Of_Year],
    T.[Day_Of_Year_Name] = RT.[Day_Of_Year_Name],
    T.[Day_Of_Month] = RT.[Day_Of_Month],
    T.[Day_Of_Month_Name] = RT.[Day_Of_Month_Name],
    T.[Day_Of_Week] = RT.[Day_Of_Week],
    T.[Day_Of_Week_Name] = RT.[Day_Of_Week_Name],
    T.[Week_Of_Year] = RT.[Week_Of_Year],
    T.[Week_Of_Year_Name] = RT.[Week_Of_Year_Name],
    T.[Month_Of_Year] = RT.[Month_Of_Year],
    T.[Month_Of_Year_Name] = RT.[Month_Of_Year_Name]
FROM dbo.[Time] T
JOIN #TimeSync RT ON RT.[PK_Date] = T.[PK_Date];";

        /// <summary>
        /// Inserts only dates not already present in dbo.Time. Existing dates are handled solely by
        /// the update statement.
        /// </summary>
        private const string InsertTimeSql = @"
INSERT INTO dbo.[Time] (
    [PK_Date],
    [Date_Name],
    [Year],
    [Year_Name],
    [Month],
    [Month_Name],
    [Week],
    [Week_Name],
    [Day_Of_Year],
    [Day_Of_Year_Name],
    [Day_Of_Month],
    [Day_Of_Month_Name],
    [Day_Of_Week],
    [Day_Of_Week_Name],
    [Week_Of_Year],
    [Week_Of_Year_Name],
    [Month_Of_Year],
    [Month_Of_Year_Name])
SELECT
    RT.[PK_Date],
    RT.[Date_Name],
    RT.[Year],
    RT.[Year_Name],
    RT.[Month],
    RT.[Month_Name],
    RT.[Week],
    RT.[Week_Name],
    RT.[Day_Of_Year],
    RT.[Day_Of_Year_Name],
    RT.[Day_Of_Month],
    RT.[Day_Of_Month_Name],
    RT.[Day_Of_Week],
    RT.[Day_Of_Week_Name],
    RT.[Week_Of_Year],
    RT.[Week_Of_Year_Name],
    RT.[Month_Of_Year],
    RT.[Month_Of_Year_Name]
FROM #TimeSync RT
WHERE NOT EXISTS (
    SELECT 1
    FROM dbo.[Time] T
    WHERE T.[PK_Date] = RT.[PK_Date]);";
        /// <summary>
        /// Omits null properties and indents output when serializing with these options.
        /// </summary>
        System.Text.Json.JsonSerializerOptions _jsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };
        /// <summary>
        /// The OrdinalIgnoreCase comparer makes keys such as "Cities" and "cities" the same entry.
        /// The value is a nullable timestamp per table name.
        /// </summary>
        Dictionary<string, DateTime?> updatedTableNames = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);

        public SyncClient(
            AppDbContext context,
            IConfiguration configuration,
            IMapper mapper,
            ILogger<SyncClient> logger)
        {
            _context = context;
            _configuration = configuration;
            _mapper = mapper;
            _logger = logger;

            var httpClientHandler = new HttpClientHandler();

            var endpointAddress = _configuration["SyncWebApiEndpoint"];
            // A missing endpoint setting throws here, so no instance can be created without it.
            if (endpointAddress == null)
                throw new Exception("SyncWebApiEndpoint not configured in appsettings.json");
            // The one-hour timeout replaces HttpClient's default of 100 seconds, so long sync
            // requests are not cut off early.
            client = new HttpClient(httpClientHandler)
            {
                BaseAddress = new Uri(endpointAddress),
                Timeout = TimeSpan.FromHours(1)
            };

            var username = _configuration["WebApiUsername"];
            var password = _configuration["WebApiPassword"];
            // Builds standard Basic authentication: "username:password" is ASCII-encoded, then
            // Base64-encoded, and sent on every request through the default headers. A missing
            // setting interpolates as an empty string rather than failing.
            var credentials = Encoding.ASCII.GetBytes($"{username}:{password}");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));

            _logger.LogDebug("Using Server Endpoint " + endpointAddress);

            // Store identity is read once at construction. A later change to the extended
            // properties needs another explicit call.
            GetStoreAndCashRegister();
        }
        /// <summary>
        /// Reads the StoreId and CashRegister extended properties as text and parses them into the
        /// nullable fields.
        /// </summary>
        public void GetStoreAndCashRegister()
        {
            // Opened outside the try, so a failure to open the connection propagates to the
            // caller, including the constructor. Opening explicitly lets both queries share one
            // connection, which the finally block closes.
            _context.Database.OpenConnection();
            try
            {
                // FirstOrDefault yields null when the property is absent, leaving storeId null.
                // Non-numeric text makes Convert.ToInt32 throw, which skips the cash register read
                // as well.
                string? storeIdText = _context.Database.SqlQueryRaw<string>("select Convert(varchar(10),value) from sys.extended_properties where name = 'StoreId'").ToList().FirstOrDefault();
                if (storeIdText != null)
                    storeId = Convert.ToInt32(storeIdText);

                string? cashRegisterText = _context.Database.SqlQueryRaw<string>("select Convert(varchar(10),value) from sys.extended_properties where name = 'CashRegister'").ToList().FirstOrDefault();
                if (cashRegisterText != null)
                    cashRegister = Convert.ToInt32(cashRegisterText);
            }
            catch (Exception ex)
            {
                // Query and parsing errors are logged and swallowed, so the fields keep whatever
                // values they held before the call.
                _logger.LogError($"Error with exception: {ex}");
            }
            finally
            {
                _context.Database.CloseConnection();
            }
        }

        /// <summary>
        /// Copies the two fields into locals before awaiting, then bundles them with the multimarca
        /// flag into one context object.
        /// </summary>
        public async Task<SyncStoreContext> GetStoreContextAsync()
        {
            var storeId = this.storeId;
            var cashRegister = this.cashRegister;

            var isStoreMultimarca = await IsStoreMultimarcaAsync();
            return new SyncStoreContext(storeId, cashRegister, isStoreMultimarca);
        }

        /// <summary>
        /// Returns true on every call without awaiting anything, so each caller in this class takes
        /// its multimarca branch.
        /// </summary>
        internal async Task<bool> IsStoreMultimarcaAsync()
        {
            return true;
        }

        /// <summary>
        /// Has no try/catch, unlike the outbound runs, so an exception from any step propagates to
        /// the caller. In that case the remaining steps and the "SyncIn Ended" log entry are
        /// skipped.
        /// </summary>
        public async Task StartSyncIn()
        {
            await WriteApplicationLogAsync("SyncIn", "SyncIn", "SyncIn Started");

            // Runs before any table sync step.
            await GetTableUpdates();

            await SyncSmallTables1();
            await SyncSmallTables2();
            await SyncSmallTables3();

            await SyncLayouts();

            // The multimarca branch uses dedicated step methods, while the other branch mixes
            // specific methods with generic table syncs.
            if (await IsStoreMultimarcaAsync())
            {
                await SyncProductsForMultimarcaStore();
                await SyncPriceListsMultimarca();
                await SyncTileMenuCategory();
                await SyncTileMenuStyleMultimarca();
                await SyncVoucherGenerationsMultimarca();
                await SyncInPromotionsPOSMultimarca();
                await SyncInProductImagesPOSMultimarca();
                await SyncInTranslations();
                await SyncContactsAndFidelityCards();
                await SyncInEntranceGoodsMultimarca();
                await SyncInItemTemplatesMultimarca();
                await SyncInProductContainersMultimarca();
                await SyncInExternalMovementsMultimarca();
            }
            else
            {
                await SyncProducts();
                await SyncPriceLists();
                await SyncTileMenuCategory();
                await SyncTileMenuStyle();
                // The generic sync calls take a table name and a function returning a DTO's key
                // values as an object array. The Big variants also take a selector for the
                // timestamp property of the entity.
                await SyncUpdatedTable<VoucherGeneratorDto, VoucherGenerator>(
                    "VoucherGenerators",
                    dto => new object[] { dto.VoucherGeneratorId });
                await SyncInPromotionsPOS();
                await SyncInProductImagesPOS();
                await SyncInTranslations();
                await SyncInBigModifyTime<ReorderPointDto, ReorderPoint>(
                    "ReorderPoints",
                    dto => new object[] { dto.ReorderPointId },
                    x => x.ModifyTime);
                await SyncContactsAndFidelityCards();
                await SyncInWorkOrders();
                await SyncInEntranceGoods();
                await SyncInStoreOrders();
                await SyncInPurchaseOrders(isMultimarca: false);
                await SyncInTranslations();
                await SyncInStoreOrders();
                await SyncInBigLastUpdateTime<ContactClusterDetailDto, ContactClusterDetail>(
                    "ContactClusterDetails",
                    dto => new object[] { dto.ContactClusterDetailId },
                    x => x.LastUpdateTime);
                await SyncInItemTemplates();
                await SyncInProductContainers();
                await SyncInBigModifyTime<StoreVisitorDto, StoreVisitor>(
                    "StoreVisitors",
                    dto => new object[] { dto.StoreVisitorId },
                    x => x.ModifyTime);
                await SyncInExternalMovements();
            }

            _logger.LogInformation("Sync Ended.");
            await WriteApplicationLogAsync("SyncIn", "SyncIn", "SyncIn Ended");
            // Runs after the "SyncIn Ended" entry is written.
            await SyncOutApplicationLogHQR();
        }

        /// <summary>
        /// Pushes point-of-sale data outward in a fixed order, with the application log step
        /// running last in both branches.
        /// </summary>
        public async Task SyncOutPos()
        {
            try
            {
                _logger.LogInformation("Starting SyncOutPos");
                if (await IsStoreMultimarcaAsync())
                {
                    await SyncOutMovementsHQRMultimarca();
                    await SyncOutReceiptsMultimarca();
                    await SyncOutSessionsHQR();
                }
                else
                {
                    await SyncOutStoreDayClose();
                    await SyncOutReceipts();
                    await SyncOutMovementsHQR();
                    await SyncOutSessionsHQR();
                    await SyncOutTransactionSignatures();
                }
                await SyncOutApplicationLogHQR();
                _logger.LogInformation("Ended SyncOutPos");
            }
            catch (Exception ex)
            {
                // Any failure stops all remaining steps, including the log push, and is only
                // logged. The caller sees a normally completed task.
                _logger.LogError($"Error with exception: {ex}");
            }
        }

        /// <summary>
        /// Pushes back-office data outward. Contacts go first in both branches, before the
        /// branch-specific steps.
        /// </summary>
        public async Task SyncOutSS()
        {
            try
            {
                _logger.LogInformation("Starting SyncOutSS");
                var isStoreMultimarca = await IsStoreMultimarcaAsync();

                await SyncOutContacts();

                // The flag is read once into a local and reused for the branch choice.
                if (isStoreMultimarca)
                {
                    await SyncOutDeliveryDocumentsMultimarca();
                }
                else
                {
                    await SyncOutDeliveryDocuments();
                    await SyncOutEntranceGoodsOrders();
                    await SyncOutInvoicesHQR();
                    await SyncOutStoreMonthClosesHQR();
                    await SyncOutStoreYearClosesHQR();
                    await SyncOutMoneyMovementsHQR();
                    await SyncOutStoreOrdersHQR();
                    await SyncOutAttachments();
                    await SyncOutProgressives();
                    await SyncOutContactClusterDetails();
                    await SyncOutFidelityTransactions();
                    await SyncOutProductContainers();
                    await SyncOutStorePrescribers();
                    await SyncOutClinicalStatusHQR();
                    await SyncOutProspects();
                    await SyncOutPurchaseOrders();
                    await SyncOutWorkOrders();
                    await SyncOutInventoriesProductContainers();
                    await SyncOutInventories();
                }

                // Runs after either branch. Like SyncOutPos, a failure in any earlier step skips
                // it because the catch only logs.
                await SyncOutApplicationLogHQR();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error with exception: {ex}");
            }
        }

    }
}
