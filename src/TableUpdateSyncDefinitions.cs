/*
 * Lists, in download order, the 81 small lookup tables the client pulls from head office, each
 * paired with a DownloadOrder number. SmallTables is built once, when the class is first used, and
 * exposed as an IReadOnlyList that callers enumerate or read by position. DefaultLastUpdateTime
 * gives a fixed date far in the past for tables with no recorded update.
 */
namespace SyncClient
{
    /// <summary>
    /// The small tables that SyncSmallTables1, 2 and 3 download, in that order. DownloadOrder is
    /// given to a TableUpdates row that MarkTableAsUpdated has to create.
    /// </summary>
    internal static class TableUpdateSyncDefinitions
    {
        /// <summary>
        /// The time of a table that was never downloaded; a server time equal to it always
        /// triggers a download.
        /// </summary>
        public static readonly DateTime DefaultLastUpdateTime = new DateTime(1900, 1, 1);

        /// <summary>
        /// DownloadOrder runs from 1 to 81 with no gaps and equals each entry's position plus one,
        /// so index 0 ("Causes") has order 1 and index 80 ("ProductAttributes9") has 81. Grouping
        /// tables sit before their member tables: Currencies (2) before CurrenciesRates (3),
        /// SizeClasses (14) before Sizes (15), ColorGroups (23) before Colors (24), Features (61)
        /// before FeatureValues (62), ClusterCategories (66) before StoreClusters (67). A table
        /// appended at the end takes order 82 without renumbering the others.
        /// </summary>
        public static readonly IReadOnlyList<TableUpdateDefinition> SmallTables = new List<TableUpdateDefinition>
        {
            new("Causes", 1),
            new("Currencies", 2),
            new("CurrenciesRates", 3),
            new("Languages", 4),
            new("Countries", 5),
            new("CompanyTypes", 6),
            new("Banks", 7),
            new("CurrencyDivisions", 8),
            new("DiscountCauses", 9),
            new("ReturnProductReasons", 10),
            new("ProducerTypes", 11),
            new("Vats", 12),
            new("CountryVats", 13),
            new("SizeClasses", 14),
            new("Sizes", 15),
            new("FiscalExpenseTypes", 16),
            new("ProductTypes", 17),
            new("Seasonalities", 18),
            new("Seasons", 19),
            new("StoreBrands", 20),
            new("Stores", 21),
            new("StoreWarehouses", 22),
            new("ColorGroups", 23),
            new("Colors", 24),
            new("StyleAttributes", 25),
            new("ProductContainerTypes", 26),
            new("PosPaymentTypes", 27),
            new("PromotionTypes", 28),
            new("StoreProducerLines", 29),
            new("SecuritySystemUser", 30),
            new("SaleTargets", 31),
            new("SecuritySystemRole", 32),
            new("UsersToRoles", 33),
            new("SecuritySystemPermissionsCategories", 34),
            new("UsersToStores", 35),
            new("Linkages", 36),
            new("ProductGroups", 37),
            new("Materials", 38),
            new("Themes", 39),
            new("Events", 40),
            new("Compositions", 41),
            new("OriginCountries", 42),
            new("CustomsCodes", 43),
            new("AccountantKeysCategories", 44),
            new("AccountantKeys", 45),
            new("MoneyMovementTypes", 46),
            new("Zones", 47),
            new("UnitsOfMeasure", 48),
            new("CustomResources", 49),
            new("AttachmentTypes", 50),
            new("ClinicalParameters", 51),
            new("CountryVatRules", 52),
            new("PurchaseOrderTypes", 53),
            new("OrderTypes", 54),
            new("FidelityRedemptionTypes", 55),
            new("FidelityRedemptionRules", 56),
            new("FidelityCardTypes", 57),
            new("PurchaseOrderStates", 58),
            new("PaymentTypes", 59),
            new("InvoiceNumberRules", 60),
            new("Features", 61),
            new("FeatureValues", 62),
            new("DefaultCauses", 63),
            new("LabelTypes", 64),
            new("GoodsAppearances", 65),
            new("ClusterCategories", 66),
            new("StoreClusters", 67),
            new("ContactClusters", 68),
            new("Carriers", 69),
            new("Reports", 70),
            new("ReportParameters", 71),
            new("ProductAttributes0", 72),
            new("ProductAttributes1", 73),
            new("ProductAttributes2", 74),
            new("ProductAttributes3", 75),
            new("ProductAttributes4", 76),
            new("ProductAttributes5", 77),
            new("ProductAttributes6", 78),
            new("ProductAttributes7", 79),
            new("ProductAttributes8", 80),
            new("ProductAttributes9", 81),
        };
    }

    /// <summary>
    /// A positional record, so its properties are init-only, and two definitions with the same
    /// TableName and DownloadOrder compare equal. DownloadOrder is nullable, like
    /// TableUpdate.DownloadOrder, though every entry in SmallTables gives a number.
    /// </summary>
    internal sealed record TableUpdateDefinition(string TableName, int? DownloadOrder);
}
