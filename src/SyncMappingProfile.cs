/*
 * Registers one AutoMapper map for each entity the sync client moves to or from head office, in
 * four groups: two-way maps built with ReverseMap, entity-to-DTO maps, DTO-to-entity maps, and
 * DTO-to-entity maps that turn an integer head-office id into ExternalCode text. AutoMapper reads
 * the profile once when its configuration is built. Every later IMapper.Map call then looks up a
 * map by source and destination type, so a pair that has no map here throws at run time, not at
 * build time.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;

namespace SyncClient
{
    /// <summary>
    /// Maps the entities and the head-office DTOs, member by member of the same name: DTO to
    /// entity for what is synced in, entity to DTO for what is sent out (with the child rows
    /// that go out with it). Found by AddAutoMapper in SyncClientBootstrapper.
    /// </summary>
    public class SyncMappingProfile : Profile
    {
        /// <summary>
        /// Every CreateMap pairs members by name, flattening included; a destination member with no
        /// matching source stays at its default on a new object, or keeps its value when mapping
        /// onto an existing one. A ForMember placed before ReverseMap configures the entity-to-DTO
        /// direction; one placed after it configures the DTO-to-entity direction.
        /// </summary>
        public SyncMappingProfile()
        {
            // Synced in and sent out.
            CreateMap<ClinicalStatus, ClinicalStatusDto>().ReverseMap();
            // This map and the others in the group that have no overrides take every same-named
            // member from the DTO when mapped in, key included, and null values overwrite whatever
            // the entity held.
            CreateMap<ContactClusterDetail, ContactClusterDetailDto>().ReverseMap();
            CreateMap<Contact, ContactDto>().ReverseMap();
            CreateMap<DeliveryDocumentDetail, DeliveryDocumentDetailDto>().ReverseMap();
            CreateMap<DeliveryDocument, DeliveryDocumentDto>().ReverseMap();
            CreateMap<DeliveryDocumentSn, DeliveryDocumentSnDto>().ReverseMap();
            // SyncOutEntranceGoodsMultimarca sets the document itself, mapped on its own.
            CreateMap<EntranceGood, EntranceGoodDto>().ForMember(x => x.DeliveryDocument, o => o.Ignore()).ReverseMap();
            // Unlike the entrance-goods map just before it, this detail map ignores nothing in
            // either direction.
            CreateMap<EntranceGoodsOrderDetail, EntranceGoodsOrderDetailDto>().ReverseMap();
            CreateMap<FidelityCard, FidelityCardDto>().ReverseMap();
            CreateMap<MovementDiscount, MovementDiscountDto>().ReverseMap();
            // Movement is also the element type of Receipt.Movements, so this map is used when a
            // receipt is mapped out as well as when a movement is mapped on its own.
            CreateMap<Movement, MovementDto>().ReverseMap();
            CreateMap<MovementSn, MovementSnDto>().ReverseMap();
            CreateMap<OrderAction, OrderActionDto>().ReverseMap();
            CreateMap<OrderDetail, OrderDetailDto>().ReverseMap();
            CreateMap<Order, OrderDto>().ReverseMap();
            CreateMap<Prescriber, PrescriberDto>().ReverseMap();
            CreateMap<ProductContainerDetail, ProductContainerDetailDto>().ReverseMap();
            // ProductContainer owns ProductContainerDetails; AutoMapper maps each element of a
            // same-named collection through the detail map just before this one, and mapping the
            // container would throw without it.
            CreateMap<ProductContainer, ProductContainerDto>().ReverseMap();
            // A purchase order row's own id is the local database's, never head office's.
            CreateMap<PurchaseOrder, PurchaseOrderDto>().ReverseMap().ForMember(x => x.PurchaseOrderId, o => o.Ignore());
            // Ignoring PurchaseOrderProductId and PurchaseOrderStyleId as well means a row mapped
            // from a DTO onto a new entity keeps 0 as its key, and a row mapped onto an existing
            // entity keeps the key it already had. For example, a PurchaseOrderDto with two
            // products of three styles each gives one order, two product and six style entities,
            // all with id 0 when new.
            CreateMap<PurchaseOrderProduct, PurchaseOrderProductDto>().ReverseMap().ForMember(x => x.PurchaseOrderProductId, o => o.Ignore());
            CreateMap<PurchaseOrderStyle, PurchaseOrderStyleDto>().ReverseMap().ForMember(x => x.PurchaseOrderStyleId, o => o.Ignore());
            // StoreOrder's three nullable times overwrite the entity's values, nulls included,
            // when a DTO is mapped onto an existing row.
            CreateMap<StoreOrder, StoreOrderDto>().ReverseMap();

            // Sent out only.
            CreateMap<ApplicationLog, ApplicationLogDto>();
            // Maps from the ApplicationLog map down to TransactionsSignature go only from entity
            // to DTO; mapping one of these DTOs back to its entity finds no map and throws.
            CreateMap<Attachment, AttachmentDto>();
            CreateMap<FidelityTransaction, FidelityTransactionDto>();
            CreateMap<InventoryContainer, InventoryContainerDto>();
            CreateMap<InventoryDetail, InventoryDetailDto>();
            CreateMap<Inventory, InventoryDto>();
            CreateMap<InvoiceDetail, InvoiceDetailDto>();
            CreateMap<Invoice, InvoiceDto>();
            CreateMap<MoneyMovement, MoneyMovementDto>();
            CreateMap<MovementsToDownload, MovementsToDownloadDto>();
            CreateMap<Progressive, ProgressiveDto>();
            CreateMap<Prospect, ProspectDto>();
            CreateMap<ReceiptDiscount, ReceiptDiscountDto>();
            // Receipt carries the lists Movements, ReceiptPayments and ReceiptDiscounts; where the
            // DTO has lists with these names, AutoMapper maps each element through the Movement,
            // ReceiptPayment and ReceiptDiscount maps.
            CreateMap<Receipt, ReceiptDto>();
            CreateMap<ReceiptPayment, ReceiptPaymentDto>();
            CreateMap<Session, SessionDto>();
            // StoreDayClose carries MoneyMovements, whose elements go through the MoneyMovement
            // map, while StoreDayCloseVat rows link to the close only by its Guid and are mapped
            // on their own.
            CreateMap<StoreDayClose, StoreDayCloseDto>();
            CreateMap<StoreDayCloseVat, StoreDayCloseVatDto>();
            CreateMap<StoreMonthClose, StoreMonthCloseDto>();
            CreateMap<StoreYearClose, StoreYearCloseDto>();
            CreateMap<TransactionsSignature, TransactionsSignature>();

            // Synced in only.
            CreateMap<AccountTypeDto, AccountType>();
            // Maps from AccountType down to Zone go only from DTO to entity, so each entity key
            // takes the DTO's same-named key value as it stands.
            CreateMap<AccountantKeyDto, AccountantKey>();
            CreateMap<AccountantKeysCategoryDto, AccountantKeysCategory>();
            CreateMap<AlternativeAddressDto, AlternativeAddress>();
            CreateMap<AttachmentTypeDto, AttachmentType>();
            CreateMap<B2bpriceListDetailDto, B2bpriceListDetail>();
            CreateMap<B2bpriceListDto, B2bpriceList>();
            CreateMap<B2cpriceListDto, B2cpriceList>();
            CreateMap<BankDto, Bank>();
            CreateMap<BarcodeTypeDto, BarcodeType>();
            CreateMap<BuyerPlanDto, BuyerPlan>();
            CreateMap<CarrierDto, Carrier>();
            CreateMap<CauseDto, Cause>();
            CreateMap<CauseGroupDto, CauseGroup>();
            CreateMap<ClinicalParameterDto, ClinicalParameter>();
            CreateMap<ClusterCategoryDto, ClusterCategory>();
            CreateMap<ColorDto, Color>();
            CreateMap<ColorGroupDto, ColorGroup>();
            CreateMap<CompanyTypeDto, CompanyType>();
            CreateMap<CompositionDto, Composition>();
            CreateMap<ContactClusterDto, ContactCluster>();
            CreateMap<CountryDto, Country>();
            CreateMap<CountryVatDto, CountryVat>();
            CreateMap<CountryVatRuleDto, CountryVatRule>();
            CreateMap<CurrenciesRateDto, CurrenciesRate>();
            CreateMap<CurrencyDivisionDto, CurrencyDivision>();
            CreateMap<CurrencyDto, Currency>();
            CreateMap<CustomResourceDto, CustomResource>();
            CreateMap<CustomsCodeDto, CustomsCode>();
            CreateMap<DefaultCauseDto, DefaultCause>();
            CreateMap<DiscountCauseDto, DiscountCause>();
            CreateMap<EntranceGoodsDistributionDto, EntranceGoodsDistribution>();
            CreateMap<EntranceGoodsOrderSnDto, EntranceGoodsOrderSn>();
            CreateMap<EventDto, Event>();
            CreateMap<FeatureDto, Feature>();
            CreateMap<FeatureValueDto, FeatureValue>();
            CreateMap<FidelityCardTypeDto, FidelityCardType>();
            CreateMap<FidelityRedemptionRuleDto, FidelityRedemptionRule>();
            CreateMap<FidelityRedemptionTypeDto, FidelityRedemptionType>();
            CreateMap<FiscalExpenseTypeDto, FiscalExpenseType>();
            CreateMap<GoodsAppearanceDto, GoodsAppearance>();
            CreateMap<InvoiceNumberRuleDto, InvoiceNumberRule>();
            CreateMap<ItemTemplateDetailDto, ItemTemplateDetail>();
            CreateMap<ItemTemplateDto, ItemTemplate>();
            CreateMap<ItemTemplateRowTypeDto, ItemTemplateRowType>();
            CreateMap<LabelTypeDto, LabelType>();
            CreateMap<LanguageDto, Language>();
            CreateMap<LayoutDto, Layout>();
            CreateMap<LicenseDto, License>();
            CreateMap<LinkageDto, Linkage>();
            CreateMap<MaterialDto, Material>();
            CreateMap<MoneyMovementTypeDto, MoneyMovementType>();
            CreateMap<OrderTypeDto, OrderType>();
            CreateMap<OriginCountryDto, OriginCountry>();
            CreateMap<PaymentTypeDto, PaymentType>();
            CreateMap<PosPaymentTypeDto, PosPaymentType>();
            CreateMap<PriceListDto, PriceList>();
            CreateMap<ProducerTypeDto, ProducerType>();
            CreateMap<ProductAttributes0Dto, ProductAttributes0>();
            CreateMap<ProductAttributes1Dto, ProductAttributes1>();
            CreateMap<ProductAttributes2Dto, ProductAttributes2>();
            CreateMap<ProductAttributes3Dto, ProductAttributes3>();
            CreateMap<ProductAttributes4Dto, ProductAttributes4>();
            CreateMap<ProductAttributes5Dto, ProductAttributes5>();
            CreateMap<ProductAttributes6Dto, ProductAttributes6>();
            CreateMap<ProductAttributes7Dto, ProductAttributes7>();
            CreateMap<ProductAttributes8Dto, ProductAttributes8>();
            CreateMap<ProductAttributes9Dto, ProductAttributes9>();
            CreateMap<ProductContainerTypeDto, ProductContainerType>();
            // Product is keyed by its string ProductId, taken from the DTO by name like every
            // other member, with no ExternalCode override.
            CreateMap<ProductDto, Product>();
            CreateMap<ProductFeatureDto, ProductFeature>();
            CreateMap<ProductGroupDto, ProductGroup>();
            // ProductImage links to its product by the same string ProductId, so an image and its
            // product line up only if both DTOs carry the same text.
            CreateMap<ProductImageDto, ProductImage>();
            CreateMap<ProductSupplierDto, ProductSupplier>();
            CreateMap<ProductTypeDto, ProductType>();
            CreateMap<PromotionStoreDto, PromotionStore>();
            CreateMap<PromotionTypeDto, PromotionType>();
            CreateMap<PurchaseOrderStateDto, PurchaseOrderState>();
            CreateMap<PurchaseOrderTypeDto, PurchaseOrderType>();
            CreateMap<ReorderPointDto, ReorderPoint>();
            CreateMap<ReportDto, Report>();
            CreateMap<ReportParameterDto, ReportParameter>();
            CreateMap<ReturnProductReasonDto, ReturnProductReason>();
            CreateMap<SaleTargetDto, SaleTarget>();
            CreateMap<SeasonDto, Season>();
            CreateMap<SeasonalityDto, Seasonality>();
            // These security rows are keyed by Guid Oid (the permissions category by an int), so
            // the head-office key becomes the local key unchanged.
            CreateMap<SecuritySystemPermissionDto, SecuritySystemPermission>();
            CreateMap<SecuritySystemPermissionsCategoryDto, SecuritySystemPermissionsCategory>();
            CreateMap<SecuritySystemRoleDto, SecuritySystemRole>();
            CreateMap<SecuritySystemRolePermissionDto, SecuritySystemRolePermission>();
            CreateMap<SecuritySystemUserDto, SecuritySystemUser>();
            CreateMap<SecuritySystemUserUsersSecuritySystemRoleRoleDto, SecuritySystemUserUsersSecuritySystemRoleRole>();
            CreateMap<SecuritySystemUserUsersStoreDto, SecuritySystemUserUsersStore>();
            CreateMap<SizeClassDto, SizeClass>();
            CreateMap<SizeDto, Size>();
            CreateMap<StoreBrandDto, StoreBrand>();
            CreateMap<StoreClusterDetailDto, StoreClusterDetail>();
            CreateMap<StoreClusterDto, StoreCluster>();
            CreateMap<StoreDto, Store>();
            CreateMap<StoreLayoutDto, StoreLayout>();
            CreateMap<StoreProducerLineDto, StoreProducerLine>();
            // StoreSetup's StoreId, CashRegister and ParameterId all come from the DTO as they
            // stand.
            CreateMap<StoreSetupDto, StoreSetup>();
            CreateMap<StoreVisitorDto, StoreVisitor>();
            CreateMap<StoreWarehouseDto, StoreWarehouse>();
            CreateMap<StyleAttributeDto, StyleAttribute>();
            // StyleBarcode is keyed by its Barcode text, so a mapped DTO supplies the key itself.
            CreateMap<StyleBarcodeDto, StyleBarcode>();
            CreateMap<ThemeDto, Theme>();
            CreateMap<TileMenuCategoryDto, TileMenuCategory>();
            CreateMap<TileMenuStyleDto, TileMenuStyle>();
            // All eighteen Time members, PkDate included, map by name with no conversion.
            CreateMap<TimeDto, Time>();
            CreateMap<TranslationDto, Translation>();
            CreateMap<UnitsOfMeasureDto, UnitsOfMeasure>();
            CreateMap<VatDto, Vat>();
            CreateMap<VoucherGeneratorDto, VoucherGenerator>();
            CreateMap<WarehouseTypeDto, WarehouseType>();
            CreateMap<ZoneDto, Zone>();

            // Synced in by external id: the head-office key is kept in ExternalCode, which the
            // upserts match rows by (ReplaceDtoExternalKeysWithInternalKeys clears the DTO's own).
            CreateMap<CompanyDto, Company>().ForMember(x => x.ExternalCode, o => o.MapFrom(x => x.CompanyId.ToString()));
            // MapFrom reads the DTO's id when Map runs: a ProducerDto with ProducerId 42 gives
            // ExternalCode "42". The entity's own ProducerId is still mapped by name from that
            // same DTO member, so it holds whatever id the DTO has at that moment.
            CreateMap<ProducerDto, Producer>().ForMember(x => x.ExternalCode, o => o.MapFrom(x => x.ProducerId.ToString()));
            // The same rule holds here: ProducerLineId 5 on the DTO becomes ExternalCode "5".
            CreateMap<ProducerLineDto, ProducerLine>().ForMember(x => x.ExternalCode, o => o.MapFrom(x => x.ProducerLineId.ToString()));
            CreateMap<ProductFamilyDto, ProductFamily>().ForMember(x => x.ExternalCode, o => o.MapFrom(x => x.ProductFamilyId.ToString()));
            CreateMap<ProductSubfamilyDto, ProductSubfamily>().ForMember(x => x.ExternalCode, o => o.MapFrom(x => x.ProductSubfamilyId.ToString()));
            // Style also takes its string ProductId by name, so a style points to its product by
            // the same text key that products are stored under.
            CreateMap<StyleDto, Style>().ForMember(x => x.ExternalCode, o => o.MapFrom(x => x.StyleId.ToString()));
            // PriceListDetailId 7 becomes ExternalCode "7"; the entity's ProductId, declared
            // non-null, comes from the DTO by name.
            CreateMap<PriceListsDetailDto, PriceListsDetail>().ForMember(x => x.ExternalCode, o => o.MapFrom(x => x.PriceListDetailId.ToString()));
        }
    }
}
