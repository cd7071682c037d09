using Entities.Entities;
using Microsoft.EntityFrameworkCore;

namespace Entities
{
    /// <summary>
    /// The shop's local database. A DbSet for each table the sync code names; the other entities
    /// that the generic sync methods reach through Set&lt;TEntity&gt; are added in OnModelCreating.
    /// </summary>
    public partial class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options)
            : base(options)
        {
        }

        public DbSet<ApplicationLog> ApplicationLogs { get; set; } = null!;

        public DbSet<Attachment> Attachments { get; set; } = null!;

        public DbSet<B2bpriceList> B2bpriceLists { get; set; } = null!;

        public DbSet<ClinicalStatus> ClinicalStatuses { get; set; } = null!;

        public DbSet<ClusterCategory> ClusterCategories { get; set; } = null!;

        public DbSet<ContactClusterDetail> ContactClusterDetails { get; set; } = null!;

        public DbSet<Contact> Contacts { get; set; } = null!;

        public DbSet<DeliveryDocument> DeliveryDocuments { get; set; } = null!;

        public DbSet<EntranceGood> EntranceGoods { get; set; } = null!;

        public DbSet<ExportDatum> ExportData { get; set; } = null!;

        public DbSet<FidelityTransaction> FidelityTransactions { get; set; } = null!;

        public DbSet<IntegrationTimestamp> IntegrationTimestamps { get; set; } = null!;

        public DbSet<Inventory> Inventories { get; set; } = null!;

        public DbSet<Invoice> Invoices { get; set; } = null!;

        public DbSet<ItemTemplate> ItemTemplates { get; set; } = null!;

        public DbSet<Layout> Layouts { get; set; } = null!;

        public DbSet<MoneyMovement> MoneyMovements { get; set; } = null!;

        public DbSet<Movement> Movements { get; set; } = null!;

        public DbSet<MovementsToDownload> MovementsToDownloads { get; set; } = null!;

        public DbSet<Order> Orders { get; set; } = null!;

        public DbSet<Prescriber> Prescribers { get; set; } = null!;

        public DbSet<ProductContainerDetail> ProductContainerDetails { get; set; } = null!;

        public DbSet<ProductContainer> ProductContainers { get; set; } = null!;

        public DbSet<ProductImage> ProductImages { get; set; } = null!;

        public DbSet<Product> Products { get; set; } = null!;

        public DbSet<Progressive> Progressives { get; set; } = null!;

        public DbSet<Prospect> Prospects { get; set; } = null!;

        public DbSet<PurchaseOrder> PurchaseOrders { get; set; } = null!;

        public DbSet<Receipt> Receipts { get; set; } = null!;

        public DbSet<Session> Sessions { get; set; } = null!;

        public DbSet<StoreClusterDetail> StoreClusterDetails { get; set; } = null!;

        public DbSet<StoreCluster> StoreClusters { get; set; } = null!;

        public DbSet<StoreDayCloseVat> StoreDayCloseVats { get; set; } = null!;

        public DbSet<StoreDayClose> StoreDayCloses { get; set; } = null!;

        public DbSet<StoreMonthClose> StoreMonthCloses { get; set; } = null!;

        public DbSet<StoreOrder> StoreOrders { get; set; } = null!;

        public DbSet<StoreYearClose> StoreYearCloses { get; set; } = null!;

        public DbSet<StyleBarcode> StyleBarcodes { get; set; } = null!;

        public DbSet<Style> Styles { get; set; } = null!;

        public DbSet<TableUpdate> TableUpdates { get; set; } = null!;

        public DbSet<TileMenuStyle> TileMenuStyles { get; set; } = null!;

        public DbSet<TransactionsSignature> TransactionsSignatures { get; set; } = null!;

        public DbSet<Translation> Translations { get; set; } = null!;
    }
}
