/*
 * Plain classes, one per table, that Dapper fills from select * rows and reads as statement
 * parameters. Property names must equal column names, because mapping is by name and Table.Insert
 * turns every public property, inherited ones included, into a column. Nullable properties stand
 * for columns that may hold NULL. JobQueue and JobHistory share Job's thirteen columns, and
 * JobHistory adds two completion columns.
 */
using System;

namespace SmartGrocer.Data.AppDb
{
    // One class per table, with the columns ExportAperion reads and the keys. UPCs are 13 digits, zero-padded.

    public class Job
    {
        /// <summary>
        /// Key of JobQueue and JobHistory. JobQueueTable.Delete matches on it alone, and GetNext
        /// uses it to break ties between jobs with the same CreateTmspUtc.
        /// </summary>
        public int RowId { get; set; }
        /// <summary>
        /// JobQueueTable.GetNext selects jobs by this value.
        /// </summary>
        public string JobType { get; set; }
        /// <summary>
        /// Queue order: GetNext returns the smallest value first.
        /// </summary>
        public DateTime CreateTmspUtc { get; set; }
        public string StringData1 { get; set; }
        public string StringData2 { get; set; }
        public string StringData3 { get; set; }
        public string StringData4 { get; set; }
        public string StringData5 { get; set; }
        public int? IntData1 { get; set; }
        public int? IntData2 { get; set; }
        public int? IntData3 { get; set; }
        public int? IntData4 { get; set; }
        public int? IntData5 { get; set; }
    }

    /// <summary>
    /// Adds nothing to Job, so Insert on Table&lt;JobQueue&gt; writes exactly Job's thirteen
    /// columns.
    /// </summary>
    public class JobQueue : Job { }

    /// <summary>
    /// Insert writes fifteen columns for this type: the thirteen inherited from Job, then the two
    /// below.
    /// </summary>
    public class JobHistory : Job
    {
        public DateTime CompletedTmspUtc { get; set; }
        public string CompletedStatus { get; set; }
    }

    /// <summary>
    /// Lower-case names because they must match the column names. header_key is the key that
    /// PosQueueItem rows refer to.
    /// </summary>
    public class PosQueueHeader
    {
        public int header_key { get; set; }
        public DateTime? submit_time { get; set; }
        public DateTime? process_start_time { get; set; }
        public DateTime? process_stop_time { get; set; }
    }

    public class PosQueueItem
    {
        /// <summary>
        /// PosQueueItemTable.All groups items by this value, and GetMostRecent takes the highest
        /// one as the latest batch.
        /// </summary>
        public int header_key { get; set; }
        public string upc { get; set; }
        public int? batchid { get; set; }
    }

    public class ProductTag
    {
        /// <summary>
        /// Together with UPC this forms the key, in that order.
        /// </summary>
        public int TagId { get; set; }
        public string UPC { get; set; }
    }

    public class ProductStatus
    {
        public string ProductStatusCd { get; set; }
        public string ProductStatusDescription { get; set; }
    }

    public class ProdType
    {
        public string ProductTypeCd { get; set; }
    }

    public class Product
    {
        /// <summary>
        /// Key of Product. Lookups must pass it in the padded key form that StringUtils.ExpandUpc
        /// gives.
        /// </summary>
        public string UPC { get; set; }
        public string ProductType { get; set; }
        public string ProductStatus { get; set; }
        public int? BrandId { get; set; }
        public string BrandItemDescription { get; set; }
        public decimal? ProductSize { get; set; }
        public string ProductUom { get; set; }
    }

    public class ProductStore
    {
        public string UPC { get; set; }
        public int StoreNumber { get; set; }
        public bool POSValid { get; set; }
        public bool? WIC { get; set; }
        public bool TaxD { get; set; }
        public string CouponUPC { get; set; }
    }

    public class Brand
    {
        public int BrandId { get; set; }
        public string BrandName { get; set; }
    }

    public class ProductPrice
    {
        /// <summary>
        /// First of the three key columns, with PriceType and StoreNumber.
        /// </summary>
        public string UPC { get; set; }
        /// <summary>C current, N next</summary>
        public string PriceType { get; set; }
        public int StoreNumber { get; set; }
        public decimal? Price { get; set; }
        public int? DealQty { get; set; }
        public decimal? DealPrice { get; set; }
        public string PriceMethod { get; set; }
        public string MultiPriceGroup { get; set; }
    }

    public class Register4680
    {
        public string UPC { get; set; }
        public int StoreNumber { get; set; }
        public string POSDescription { get; set; }
        /// <summary>UPC number (without leading zeros) of the linked coupon item; 0 or null for none</summary>
        public long? LinkCode { get; set; }
        public string UserData1 { get; set; }
        public string UserData2 { get; set; }
        public bool WeightPriceRequired { get; set; }
        public bool User3 { get; set; }
        public bool User4 { get; set; }
    }

    public class ProductSign
    {
        public string UPC { get; set; }
        public string DisplayBrand { get; set; }
        public string DisplayDescription { get; set; }
    }

    public class Supplier
    {
        public int SupplierId { get; set; }
        public string SupplierName { get; set; }
        public bool? IsDsd { get; set; }
    }

    public class SupplierProduct
    {
        /// <summary>
        /// Key column, with StoreNumber and SupplierId in that order.
        /// </summary>
        public string UPC { get; set; }
        public int StoreNumber { get; set; }
        public int SupplierId { get; set; }
        public string SupplierSku { get; set; }
        public decimal? PackageSize { get; set; }
        /// <summary>
        /// GetPrimary reads only rows with this set. It has no order by, so if several such rows
        /// exist, which one it returns is up to the server.
        /// </summary>
        public bool IsPrimary { get; set; }
    }

    public class ProductBatchHeader
    {
        /// <summary>
        /// Key of ProductBatchHeader.
        /// </summary>
        public int BatchId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
