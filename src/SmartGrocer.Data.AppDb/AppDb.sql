-- AppDb: the tables ExportAperion reads and writes, in SQL that SQL Server and the SQLite-backed stand-in both run.
-- UPCs are stored as 13 digits, zero-padded (CTS.Common.StringUtils.ExpandUpc).

create table JobQueue (
    RowId int not null primary key,
    JobType nvarchar(50) not null,
    CreateTmspUtc datetime not null,
    StringData1 nvarchar(255) null,
    StringData2 nvarchar(255) null,
    StringData3 nvarchar(255) null,
    StringData4 nvarchar(255) null,
    StringData5 nvarchar(255) null,
    IntData1 int null,
    IntData2 int null,
    IntData3 int null,
    IntData4 int null,
    IntData5 int null
);

create table JobHistory (
    RowId int not null primary key,
    JobType nvarchar(50) not null,
    CreateTmspUtc datetime not null,
    CompletedTmspUtc datetime not null,
    CompletedStatus nvarchar(255) not null,
    StringData1 nvarchar(255) null,
    StringData2 nvarchar(255) null,
    StringData3 nvarchar(255) null,
    StringData4 nvarchar(255) null,
    StringData5 nvarchar(255) null,
    IntData1 int null,
    IntData2 int null,
    IntData3 int null,
    IntData4 int null,
    IntData5 int null
);

create table PosQueueHeader (
    header_key int not null primary key,
    submit_time datetime null,
    process_start_time datetime null,
    process_stop_time datetime null
);

create table PosQueueItem (
    header_key int not null,
    upc nvarchar(13) not null,
    batchid int null,
    primary key (header_key, upc)
);

create table Tag (
    TagId int not null primary key,
    TagName nvarchar(50) not null
);

create table ProductTag (
    TagId int not null,
    UPC nvarchar(13) not null,
    primary key (TagId, UPC)
);

create table ProductStatus (
    ProductStatusCd nvarchar(2) not null primary key,
    ProductStatusDescription nvarchar(50) not null
);

create table ProductType (
    ProductTypeCd nvarchar(2) not null primary key,
    ProductTypeDescription nvarchar(50) not null
);

create table Brand (
    BrandId int not null primary key,
    BrandName nvarchar(50) not null
);

create table Product (
    UPC nvarchar(13) not null primary key,
    ProductType nvarchar(2) not null,
    ProductStatus nvarchar(2) null,
    BrandId int null,
    BrandItemDescription nvarchar(100) null,
    ProductSize decimal(9,3) null,
    ProductUom nvarchar(10) null
);

create table ProductStore (
    UPC nvarchar(13) not null,
    StoreNumber int not null,
    POSValid bit not null,
    WIC bit null,
    TaxD bit not null,
    CouponUPC nvarchar(13) null,
    primary key (UPC, StoreNumber)
);

create table ProductPrice (
    UPC nvarchar(13) not null,
    PriceType nvarchar(1) not null,
    StoreNumber int not null,
    Price decimal(9,2) null,
    DealQty int null,
    DealPrice decimal(9,2) null,
    PriceMethod nvarchar(2) null,
    MultiPriceGroup nvarchar(10) null,
    primary key (UPC, PriceType, StoreNumber)
);

create table Register4680 (
    UPC nvarchar(13) not null,
    StoreNumber int not null,
    POSDescription nvarchar(18) null,
    LinkCode bigint null,
    UserData1 nvarchar(10) null,
    UserData2 nvarchar(10) null,
    WeightPriceRequired bit not null,
    User3 bit not null,
    User4 bit not null,
    primary key (UPC, StoreNumber)
);

create table ProductSign (
    UPC nvarchar(13) not null primary key,
    DisplayBrand nvarchar(50) null,
    DisplayDescription nvarchar(100) null
);

create table Supplier (
    SupplierId int not null primary key,
    SupplierName nvarchar(50) not null,
    IsDsd bit null
);

create table SupplierProduct (
    UPC nvarchar(13) not null,
    StoreNumber int not null,
    SupplierId int not null,
    SupplierSku nvarchar(20) null,
    PackageSize decimal(9,2) null,
    IsPrimary bit not null,
    primary key (UPC, StoreNumber, SupplierId)
);

create table ProductBatchHeader (
    BatchId int not null primary key,
    StartDate datetime null,
    EndDate datetime null
);
