/*
 * Gathers one table object per database table, all on the single SqlConnection passed in. Every
 * query, and every transaction begun on Cn, therefore uses that one connection. The constructor
 * gives each table its SQL name and its key columns in order, and Table.Get later pairs its
 * arguments with those columns in that same order. The context and readOnly arguments are not
 * stored. The connection is not opened here, and Dispose closes it only when ownsConnection was
 * true.
 */
using System;
using System.Data.SqlClient;

namespace SmartGrocer.Data.AppDb
{
    /// <summary>
    /// The store's application database, over an open connection. Schema: AppDb.sql.
    /// </summary>
    public class AppDb : IDisposable
    {
        /// <summary>
        /// Fixed at construction. When it is false, closing the connection stays with whoever
        /// opened it.
        /// </summary>
        readonly bool ownsConnection;

        /// <summary>
        /// The one connection that every table below holds. Transactions passed to Insert and
        /// Delete must be begun on it.
        /// </summary>
        public SqlConnection Cn { get; }
        public JobQueueTable JobQueue { get; }
        public Table<JobHistory> JobHistory { get; }
        public Table<PosQueueHeader> PosQueueHeader { get; }
        public PosQueueItemTable PosQueueItem { get; }
        public Table<ProductTag> ProductTag { get; }
        public Table<ProductStatus> ProductStatus { get; }
        public Table<ProdType> ProductType { get; }
        public Table<Product> Product { get; }
        public Table<ProductStore> ProductStore { get; }
        public Table<Brand> Brand { get; }
        public Table<ProductPrice> ProductPrice { get; }
        public Table<Register4680> Register4680 { get; }
        public Table<ProductSign> ProductSign { get; }
        public Table<Supplier> Supplier { get; }
        public SupplierProductTable SupplierProduct { get; }
        public Table<ProductBatchHeader> ProductBatchHeader { get; }

        /// <param name="applicationName">name of the calling program</param>
        /// <param name="context">not used by the tables of this service</param>
        /// <param name="readOnly">not used by the tables of this service</param>
        /// <param name="ownsConnection">Dispose closes the connection</param>
        public AppDb(SqlConnection cn, string applicationName, object context, bool readOnly, bool ownsConnection)
        {
            this.ownsConnection = ownsConnection;
            Cn = cn;
            // JobQueue, PosQueueItem and SupplierProduct use subclasses that set their own table
            // name and keys and add fixed queries. The other tables are plain Table instances.
            JobQueue = new JobQueueTable(cn);
            JobHistory = new Table<JobHistory>(cn, "JobHistory", "RowId");
            PosQueueHeader = new Table<PosQueueHeader>(cn, "PosQueueHeader", "header_key");
            PosQueueItem = new PosQueueItemTable(cn);
            // Two key columns, so Get takes a TagId and then a UPC.
            ProductTag = new Table<ProductTag>(cn, "ProductTag", "TagId", "UPC");
            ProductStatus = new Table<ProductStatus>(cn, "ProductStatus", "ProductStatusCd");
            ProductType = new Table<ProdType>(cn, "ProductType", "ProductTypeCd");
            Product = new Table<Product>(cn, "Product", "UPC");
            ProductStore = new Table<ProductStore>(cn, "ProductStore", "UPC", "StoreNumber");
            Brand = new Table<Brand>(cn, "Brand", "BrandId");
            // Key order is argument order: ProductPrice.Get(upc, "C", 12) becomes UPC=@k0 and
            // PriceType=@k1 and StoreNumber=@k2.
            ProductPrice = new Table<ProductPrice>(cn, "ProductPrice", "UPC", "PriceType", "StoreNumber");
            Register4680 = new Table<Register4680>(cn, "Register4680", "UPC", "StoreNumber");
            ProductSign = new Table<ProductSign>(cn, "ProductSign", "UPC");
            Supplier = new Table<Supplier>(cn, "Supplier", "SupplierId");
            SupplierProduct = new SupplierProductTable(cn);
            ProductBatchHeader = new Table<ProductBatchHeader>(cn, "ProductBatchHeader", "BatchId");
        }

        public void Dispose()
        {
            // The table objects still hold the connection afterwards, so they are of no use once
            // an owned connection has been closed here.
            if (ownsConnection) Cn?.Dispose();
        }
    }
}
