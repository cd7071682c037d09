/*
 * Maps the shop's local tables for EF Core. The DbSet properties expose the tables that the sync
 * code names. OnModelCreating first uses reflection to register every non-abstract class in the
 * namespace of Store. It then refines those same types with explicit keys, table names, column
 * names and relationships where EF Core's conventions would choose differently. The explicit
 * Entity<T> calls only adjust types that are already in the model, so the registration loop must
 * run first. The provider and connection come from the options the caller supplies.
 */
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
        /// <summary>
        /// The only constructor, so a context can be built only from caller-supplied options, for
        /// example through AddDbContext or a DbContextOptionsBuilder.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// The null! initialisers only silence nullable warnings: DbContext assigns every public
        /// DbSet property when it is constructed. A DbSet property also gives the table its default
        /// name, so ApplicationLogs maps to a table of that name.
        /// </summary>
        public DbSet<ApplicationLog> ApplicationLogs { get; set; } = null!;

        public DbSet<Attachment> Attachments { get; set; } = null!;

        public DbSet<B2bpriceList> B2bpriceLists { get; set; } = null!;

        public DbSet<ClinicalStatus> ClinicalStatuses { get; set; } = null!;

        public DbSet<ClusterCategory> ClusterCategories { get; set; } = null!;

        public DbSet<ContactClusterDetail> ContactClusterDetails { get; set; } = null!;

        public DbSet<Contact> Contacts { get; set; } = null!;

        public DbSet<DeliveryDocument> DeliveryDocuments { get; set; } = null!;

        public DbSet<EntranceGood> EntranceGoods { get; set; } = null!;

        /// <summary>
        /// The rows have a composite key, configured below, so Find and lookups need both
        /// ExportType and ExportKey.
        /// </summary>
        public DbSet<ExportDatum> ExportData { get; set; } = null!;

        public DbSet<FidelityTransaction> FidelityTransactions { get; set; } = null!;

        /// <summary>
        /// The key is the pair Partner plus EntityName, configured below, so there is at most one
        /// row per partner and entity name.
        /// </summary>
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

        /// <summary>
        /// The key is the TableName string, configured below, so there is one row per table name
        /// and the caller supplies each key.
        /// </summary>
        public DbSet<TableUpdate> TableUpdates { get; set; } = null!;

        public DbSet<TileMenuStyle> TileMenuStyles { get; set; } = null!;

        public DbSet<TransactionsSignature> TransactionsSignatures { get; set; } = null!;

        public DbSet<Translation> Translations { get; set; } = null!;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Every entity is in the model, so the generic sync methods reach the tables that have
            // no DbSet through Set<TEntity>.
            foreach (var entityClass in typeof(AppDbContext).Assembly.GetTypes()
                         .Where(type => type.Namespace == typeof(Store).Namespace && type.IsClass && !type.IsAbstract))
            {
                // Entity(Type) adds the class to the model. Every class added here needs a key
                // that EF Core can find, either by the Id or <ClassName>Id convention or by a
                // HasKey below. Without one, building the model throws.
                modelBuilder.Entity(entityClass);
            }

            // Keys the sync code matches rows by, where they are not <ClassName>Id.
            modelBuilder.Entity<AccountantKeysCategory>().HasKey(x => x.AccountantKeyCategoryId);
            // String keys are not value-generated by convention, so each row's Code must be set
            // before it is inserted.
            modelBuilder.Entity<CompanyType>().HasKey(x => x.Code);
            // The key is composite, with columns in the order given, so there is one rate row per
            // (CurrencyId, RefCurrencyId) pair. Composite keys are never generated, so both values
            // must be set.
            modelBuilder.Entity<CurrenciesRate>().HasKey(x => new { x.CurrencyId, x.RefCurrencyId });
            // This is a Guid key, so EF Core creates a new Guid on add when the value is left as
            // Guid.Empty. The same applies to EntranceGoodsId below.
            modelBuilder.Entity<DeliveryDocumentDetail>().HasKey(x => x.DeliveryDocumentDetailsId);
            modelBuilder.Entity<DeliveryDocumentSn>().HasKey(x => x.DeliveryDocumentSnid);
            modelBuilder.Entity<EntranceGood>().HasKey(x => x.EntranceGoodsId);
            modelBuilder.Entity<EntranceGoodsOrderSn>().HasKey(x => x.EntranceGoodsOrderSnid);
            modelBuilder.Entity<ExportDatum>().HasKey(x => new { x.ExportType, x.ExportKey });
            // The card's key is also its foreign key to Contact, configured further down, so a
            // contact has at most one card.
            modelBuilder.Entity<FidelityCard>().HasKey(x => x.ContactId);
            modelBuilder.Entity<FidelityTransaction>().HasKey(x => x.TransactionId);
            modelBuilder.Entity<GoodsAppearance>().HasKey(x => x.GoodAppearanceId);
            // The pair Partner plus EntityName is the key, so saving a second row with the same
            // pair conflicts with the tracked or stored one.
            modelBuilder.Entity<IntegrationTimestamp>().HasKey(x => new { x.Partner, x.EntityName });
            modelBuilder.Entity<ItemTemplateRowType>().HasKey(x => x.RowType);
            modelBuilder.Entity<LabelType>().HasKey(x => x.IdLabelType);
            // The row is keyed by the MovementId Guid itself, so each movement can be listed here
            // only once.
            modelBuilder.Entity<MovementsToDownload>().HasKey(x => x.MovementId);
            modelBuilder.Entity<PriceListsDetail>().HasKey(x => x.PriceListDetailId);
            modelBuilder.Entity<ProductAttributes0>().HasKey(x => x.ProductAttribute0Id);
            modelBuilder.Entity<ProductAttributes1>().HasKey(x => x.ProductAttribute1Id);
            modelBuilder.Entity<ProductAttributes2>().HasKey(x => x.ProductAttribute2Id);
            modelBuilder.Entity<ProductAttributes3>().HasKey(x => x.ProductAttribute3Id);
            modelBuilder.Entity<ProductAttributes4>().HasKey(x => x.ProductAttribute4Id);
            modelBuilder.Entity<ProductAttributes5>().HasKey(x => x.ProductAttribute5Id);
            modelBuilder.Entity<ProductAttributes6>().HasKey(x => x.ProductAttribute6Id);
            modelBuilder.Entity<ProductAttributes7>().HasKey(x => x.ProductAttribute7Id);
            modelBuilder.Entity<ProductAttributes8>().HasKey(x => x.ProductAttribute8Id);
            modelBuilder.Entity<ProductAttributes9>().HasKey(x => x.ProductAttribute9Id);
            modelBuilder.Entity<ProductContainerDetail>().HasKey(x => x.ProductContainerRowId);
            modelBuilder.Entity<PromotionStore>().HasKey(x => new { x.PromotionId, x.StoreId });
            modelBuilder.Entity<Prospect>().HasKey(x => x.ProspectsId);
            // The purchase-order tables are matched by Guid. Their int ids are only principal keys
            // for child rows, as configured below.
            modelBuilder.Entity<PurchaseOrder>().HasKey(x => x.PurchaseOrderGuid);
            modelBuilder.Entity<PurchaseOrderProduct>().HasKey(x => x.PurchaseOrderProductGuid);
            modelBuilder.Entity<PurchaseOrderStyle>().HasKey(x => x.PurchaseOrderStyleGuid);
            modelBuilder.Entity<SaleTarget>().HasKey(x => x.SaleTargetsId);
            // Security tables are keyed by Oid, and each of these entities is configured
            // separately.
            modelBuilder.Entity<SecuritySystemPermission>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemPermissionsCategory>().HasKey(x => x.CategoryId);
            modelBuilder.Entity<SecuritySystemRole>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemRolePermission>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemUser>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemUserUsersSecuritySystemRoleRole>().HasKey(x => x.Oid);
            modelBuilder.Entity<SecuritySystemUserUsersStore>().HasKey(x => x.Oid);
            modelBuilder.Entity<StoreSetup>().HasKey(x => x.ParameterId);
            modelBuilder.Entity<StyleAttribute>().HasKey(x => x.AttributeId);
            // One row per barcode string. The caller supplies the value, because string keys are
            // not generated.
            modelBuilder.Entity<StyleBarcode>().HasKey(x => x.Barcode);
            modelBuilder.Entity<TableUpdate>().HasKey(x => x.TableName);
            modelBuilder.Entity<TransactionsSignature>().HasKey(x => x.TransactionSignatureId);
            modelBuilder.Entity<UnitsOfMeasure>().HasKey(x => x.UnitOfMeasureId);

            // Table names as the sync code's T-SQL and IDENTITY_INSERT statements give them.
            modelBuilder.Entity<AccountType>().ToTable("AccountTypes");
            modelBuilder.Entity<AlternativeAddress>().ToTable("AlternativeAddresses");
            modelBuilder.Entity<B2bpriceListDetail>().ToTable("B2BPriceListDetails");
            modelBuilder.Entity<B2cpriceList>().ToTable("B2CPriceLists");
            modelBuilder.Entity<BarcodeType>().ToTable("BarcodeTypes");
            modelBuilder.Entity<BuyerPlan>().ToTable("BuyerPlans");
            modelBuilder.Entity<CauseGroup>().ToTable("CauseGroups");
            modelBuilder.Entity<City>().ToTable("Cities");
            modelBuilder.Entity<DeliveryDocumentSn>().ToTable("DeliveryDocumentSN");
            modelBuilder.Entity<EntranceGoodsOrderSn>().ToTable("EntranceGoodsOrderSN");
            modelBuilder.Entity<ItemTemplateDetail>().ToTable("ItemTemplateDetails");
            modelBuilder.Entity<PriceListsDetail>().ToTable("PriceListsDetails");
            modelBuilder.Entity<ProducerType>().ToTable("ProducerTypes");
            modelBuilder.Entity<SecuritySystemRolePermission>().ToTable("SecuritySystemRole_Permissions");
            modelBuilder.Entity<SecuritySystemUserUsersSecuritySystemRoleRole>().ToTable("SecuritySystemUserUsers_SecuritySystemRoleRoles");
            modelBuilder.Entity<SecuritySystemUserUsersStore>().ToTable("SecuritySystemUserUsers_Stores");
            // Store is also the anchor type: its namespace selects which classes the registration
            // loop above adds.
            modelBuilder.Entity<Store>().ToTable("Stores");
            modelBuilder.Entity<WarehouseType>().ToTable("WarehouseTypes");

            modelBuilder.Entity<Time>(time =>
            {
                // The table and its underscored column names are set explicitly, so C# property
                // names map to column names such as PK_Date and Day_Of_Week.
                time.ToTable("Time");
                time.HasKey(x => x.PkDate);
                // ValueGeneratedNever stops EF Core from treating this key as database-generated,
                // so every inserted Time row must carry its own PkDate.
                time.Property(x => x.PkDate).HasColumnName("PK_Date").ValueGeneratedNever();
                time.Property(x => x.DateName).HasColumnName("Date_Name");
                time.Property(x => x.YearName).HasColumnName("Year_Name");
                time.Property(x => x.MonthName).HasColumnName("Month_Name");
                time.Property(x => x.WeekName).HasColumnName("Week_Name");
                time.Property(x => x.DayOfYear).HasColumnName("Day_Of_Year");
                time.Property(x => x.DayOfYearName).HasColumnName("Day_Of_Year_Name");
                time.Property(x => x.DayOfMonth).HasColumnName("Day_Of_Month");
                time.Property(x => x.DayOfMonthName).HasColumnName("Day_Of_Month_Name");
                time.Property(x => x.DayOfWeek).HasColumnName("Day_Of_Week");
                time.Property(x => x.DayOfWeekName).HasColumnName("Day_Of_Week_Name");
                time.Property(x => x.WeekOfYear).HasColumnName("Week_Of_Year");
                time.Property(x => x.WeekOfYearName).HasColumnName("Week_Of_Year_Name");
                time.Property(x => x.MonthOfYear).HasColumnName("Month_Of_Year");
                time.Property(x => x.MonthOfYearName).HasColumnName("Month_Of_Year_Name");
            });

            // Relationships whose foreign keys do not follow the names of their navigations.
            modelBuilder.Entity<DeliveryDocumentDetail>()
                .HasMany(x => x.MovementDeliveryDocumentDetails).WithOne().HasForeignKey(x => x.DeliveryDocumentDetailsId);
            // Movement has two relationships to DeliveryDocumentDetail, so EF Core cannot pair
            // them by convention. Each navigation is bound to its own nullable Guid, and one
            // movement may reference none, one or both details.
            modelBuilder.Entity<DeliveryDocumentDetail>()
                .HasMany(x => x.MovementEntranceGoodsDeliveryDetails).WithOne().HasForeignKey(x => x.EntranceGoodsDeliveryDetailId);
            modelBuilder.Entity<DeliveryDocumentDetail>()
                .HasMany(x => x.DeliveryDocumentSns).WithOne().HasForeignKey(x => x.DeliveryDocumentDetailsId);
            modelBuilder.Entity<EntranceGood>()
                .HasMany(x => x.EntranceGoodsOrderDetails).WithOne().HasForeignKey(x => x.EntranceGoodsId);
            // There is no collection on Contact. CreateContactId is a nullable Guid, so an order
            // may have no creating contact.
            modelBuilder.Entity<Order>().HasOne(x => x.CreateContact).WithMany().HasForeignKey(x => x.CreateContactId);
            // HasForeignKey<FidelityCard> makes the card the dependent side, so its ContactId is
            // both its primary key and its foreign key.
            modelBuilder.Entity<Contact>().HasOne(x => x.FidelityCard).WithOne().HasForeignKey<FidelityCard>(x => x.ContactId);
            // HasPrincipalKey makes PurchaseOrderId an alternate unique key. Child products
            // therefore store the parent's int id, not its Guid key.
            modelBuilder.Entity<PurchaseOrderProduct>()
                .HasOne(x => x.PurchaseOrder).WithMany(x => x.PurchaseOrderProducts)
                .HasForeignKey(x => x.PurchaseOrderId).HasPrincipalKey(x => x.PurchaseOrderId);
            // The same pattern applies one level down: styles point at the product's int
            // PurchaseOrderProductId, which is also made an alternate key.
            modelBuilder.Entity<PurchaseOrderStyle>()
                .HasOne(x => x.PurchaseOrderProduct).WithMany(x => x.PurchaseOrderStyles)
                .HasForeignKey(x => x.PurchaseOrderProductId).HasPrincipalKey(x => x.PurchaseOrderProductId);
            // The local surrogate ids of purchase orders, assigned by the database on insert (an
            // identity column on SQL Server); rows are matched by their Guid keys.
            modelBuilder.Entity<PurchaseOrder>().Property(x => x.PurchaseOrderId).ValueGeneratedOnAdd();
            // When a parent and its children are saved in one SaveChanges, EF Core inserts the
            // parent first. It then copies the id generated for the parent into the children's
            // PurchaseOrderId or PurchaseOrderProductId before inserting them.
            modelBuilder.Entity<PurchaseOrderProduct>().Property(x => x.PurchaseOrderProductId).ValueGeneratedOnAdd();
            modelBuilder.Entity<PurchaseOrderStyle>().Property(x => x.PurchaseOrderStyleId).ValueGeneratedOnAdd();
        }
    }
}
