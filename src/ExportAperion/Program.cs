using CTS.Common;
using Dapper;
using Newtonsoft.Json;
using Serilog;
using SmartGrocer;
using SmartGrocer.Data.AppDb;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using static SmartGrocer.Settings;

namespace ExportAperion
{
    /// <summary>
    /// Polls the job queue for "EslUpdate" jobs and posts item data for the listed UPCs to the
    /// Aperion endpoint in JSON batches. The process runs until it is killed.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            using (var ca = new ConsoleApp(args, false))
            {
                try
                {
                    // When the mutex cannot be acquired, the process exits with -1 before it reads
                    // any setting or touches the queue.
                    if (!ca.AcquireMutex()) return -1;

                    // All configuration checks run before ProcessLoop, so a misconfigured store
                    // exits without taking any job off the queue.
                    if (Licensing.StoreType == StoreType.DC)
                    {
                        Log.Warning("Only allowed for InstallTypes 'CS' and 'SS'");
                        return -1;
                    }

                    if (!Store.Esl_AperionEnabled)
                    {
                        Log.Error("Settings.Store.Esl_AperionEnabled=false");
                        return -1;
                    }

                    if (string.IsNullOrWhiteSpace(Store.Esl_AperionClientId))
                    {
                        Log.Error("Settings.Store.Esl_AperionClientId not set");
                        return -1;
                    }

                    if (string.IsNullOrWhiteSpace(Store.Esl_AperionClientSecret))
                    {
                        Log.Error("Settings.Store.Esl_AperionClientSecret not set");
                        return -1;
                    }

                    if (string.IsNullOrWhiteSpace(Store.Esl_AperionStoreCode))
                    {
                        Log.Error("Settings.Store.Esl_AperionStoreCode not set");
                        return -1;
                    }

                    if (string.IsNullOrWhiteSpace(Store.Esl_AperionCustomerStoreCode))
                    {
                        Log.Error("Settings.Store.Esl_AperionCustomerStoreCode not set");
                        return -1;
                    }

                    ProcessLoop(ca);
                    return 0;
                }
                catch (System.Exception ex)
                {
                    ca.ExitFatal(ex);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Property names are serialized as they stand and become the JSON field names, so renaming
        /// one changes the payload. Null properties are left out of the JSON because the serializer
        /// uses NullValueHandling.Ignore.
        /// </summary>
        class AperionItem
        {
            public string sku { get; set; }
            public string itemName { get; set; }
            public decimal? price1 { get; set; }
            public string price1Description { get; set; }
            public decimal? price2 { get; set; }
            public string price2Description { get; set; }
            public string itemShortName { get; set; }
            public string ean { get; set; }
            public string itemStatus { get; set; }
            public string brand { get; set; }
            public string unit { get; set; }
            public int? packSize { get; set; }
            public string promoDateFrom { get; set; }
            public string promoDateTo { get; set; }
            public string promoTimeFrom { get; set; }
            public string promoTimeTo { get; set; }
            public string supplierCode { get; set; }
            public string supplierName { get; set; }
            public decimal? rsrvDec1 { get; set; }
            public decimal? rsrvDec2 { get; set; }
            public int? rsrvInt1 { get; set; }
            public int? rsrvInt2 { get; set; }
            public int? rsrvInt3 { get; set; }
            public int? rsrvInt4 { get; set; }
            public int? rsrvInt5 { get; set; }
            public string rsrvTxt1 { get; set; }
            public string rsrvTxt2 { get; set; }
            public string rsrvTxt3 { get; set; }
            public string rsrvTxt4 { get; set; }
            public string rsrvTxt5 { get; set; }
            public string rsrvTxt6 { get; set; }
            public string IIS_COMMAND { get; set; }
        }

        class AperionRequest
        {
            public string customerStoreCode { get; set; }
            public string storeCode { get; set; }
            public string batchNo { get; set; }
            /// <summary>
            /// Starts as an empty list, so a batch whose UPCs are all skipped still posts a request
            /// with an empty items array.
            /// </summary>
            public List<AperionItem> items { get; set; } = new List<AperionItem>();
        }

        class SuccessResponse
        {
            public string storeCode { get; set; }
            public string itemCount { get; set; }
        }

        class FailResponse
        {
            public string timestamp { get; set; }
            public string errorCode { get; set; }
            public string message { get; set; }
        }

        /// <summary>
        /// Returns how many jobs finished in this cycle. A job that is left in the queue stops the
        /// cycle, so later jobs wait for the next cycle.
        /// </summary>
        static int CheckforJobs()
        {
            int processedJobsCount = 0;
            // quit trying after 5 minutes
            DateTime quitTime = DateTime.Now.AddMinutes(5);
            // Limits only how long WaitForSqlConnection keeps retrying. Once connected, the job
            // loop has no time limit.
            Func<bool> shouldStop = () => { return DateTime.Now > quitTime; };

            using (SqlConnection cn = WaitForSqlConnection(App.Instance.Connection.AppConnectString, shouldStop))
            using (var db = new AppDb(cn, App.Instance.EntryAssemblyName, null, false, true))
            {
                while (true)
                {
                    JobQueue jq = null;
                    try
                    {
                        jq = db.JobQueue.GetNext("EslUpdate");
                    }
                    catch (SqlException e)
                        when (e.Number == 1205 || e.Number == -2) // deadlock or timeout
                    {
                        // database server timeout, other process uses sql connection,
                        // will try again next time
                        Log.Error("sql error {0}: {1}", e.Number, e.Message);
                        Log.Error("will try again next time");
                    }

                    // A null job means the queue is empty, or the deadlock/timeout above happened.
                    // In both cases the cycle ends and the job is picked up again next time.
                    if (jq == null) break;

                    if (jq.StringData1 != "PosBatch" && jq.StringData1 != "Load" && jq.StringData1 != "TempGroup")
                    {
                        Log.Error("Unable to process Job row id {row_id}: StringData1:{string_data_1} unexpected.", jq.RowId, jq.StringData1);
                        // The job moves to JobHistory with an error status and leaves the queue,
                        // so an unknown kind is not retried forever.
                        FinishJobWithStatus(jq, "ERROR: StringData1:" + jq.StringData1 + " unexpected.", db);
                        continue;
                    }

                    List<string> upcs = new List<string>();
                    if (jq.StringData1 == "PosBatch")
                    {
                        PosQueueHeader pqh = db.PosQueueHeader.Get(jq.IntData1);
                        if (pqh.process_stop_time == null)
                        {
                            Log.Debug("pos batch {header_key} not processed yet, submitted:{submit_time:yyyy-MM-dd hh:mm:ss tt}, started:{start_time:yyyy-MM-dd hh:mm:ss tt}", pqh.header_key, pqh.submit_time, pqh.process_start_time);
                            // The POS batch is still being processed. The job stays queued and the
                            // cycle ends, so jobs queued behind it also wait.
                            return processedJobsCount;
                        }
                        var posqueue_items = db.PosQueueItem.All(pqh.header_key);

                        foreach (PosQueueItem pqi in posqueue_items) upcs.Add(pqi.upc);
                    }
                    else if (jq.StringData1 == "Load")
                    {
                        upcs = db.Cn.Query<string>("select upc from ProductStore order by upc").ToList();
                    }
                    else if (jq.StringData1 == "TempGroup")
                    {
                        var pts = db.ProductTag.Where("TagId=@p1", new { p1 = jq.IntData1 });
                        foreach (var pt in pts) upcs.Add(pt.UPC);
                    }

                    bool success = ProcessJob(jq, upcs, db);
                    // False means nothing was recorded for the job, so it stays queued for the
                    // next cycle.
                    if (!success) return processedJobsCount;
                    // The temp group rows are deleted only after ProcessJob returned true. That
                    // includes a job that ProcessJob finished with an ERROR status.
                    if (jq.StringData1 == "TempGroup")
                    {
                        // delete temp group rows from database
                        db.Cn.ExecuteScalar("delete from ProductTag where TagId=@p1", new { p1 = jq.IntData1 });
                        db.Cn.ExecuteScalar("delete from Tag where TagId=@p1", new { p1 = jq.IntData1 });
                    }
                    processedJobsCount++;
                }
            }
            return processedJobsCount;
        }

        /// <summary>
        /// The history insert and the queue delete commit together, so a job is never both in
        /// history and still queued, and never in neither.
        /// </summary>
        static void FinishJobWithStatus(JobQueue jq, string status, AppDb db)
        {
            using (var rt = db.Cn.BeginTransaction())
            {
                db.JobHistory.Insert(new JobHistory()
                {
                    CompletedTmspUtc = DateTime.UtcNow,
                    CompletedStatus = status,
                    CreateTmspUtc = jq.CreateTmspUtc,
                    JobType = jq.JobType,
                    StringData1 = jq.StringData1,
                    StringData2 = jq.StringData2,
                    StringData3 = jq.StringData3,
                    StringData4 = jq.StringData4,
                    StringData5 = jq.StringData5,
                    IntData1 = jq.IntData1,
                    IntData2 = jq.IntData2,
                    IntData3 = jq.IntData3,
                    IntData4 = jq.IntData4,
                    IntData5 = jq.IntData5,
                    RowId = jq.RowId
                }, rt);

                db.JobQueue.Delete(jq, rt);
                rt.Commit();
            }
        }
        /// <summary>
        /// HttpWebRequest throws on non-success status codes. When the exception carries a
        /// response, that response is returned so the caller can read the status. Without one (for
        /// example a DNS failure or a timeout), the exception is rethrown.
        /// </summary>
        static HttpWebResponse GetResponseWithoutException(HttpWebRequest req)
        {
            try
            {
                return (HttpWebResponse)(req.GetResponse());
            }
            catch (WebException e)
            {
                HttpWebResponse webResponse = e.Response as HttpWebResponse;
                if (webResponse == null) throw;
                return webResponse;
            }
        }
        /// <summary>
        /// Returns false when the endpoint is unreachable or a batch is rejected, which leaves the
        /// job queued. Returns true once the job is written to JobHistory, with either an OK or an
        /// ERROR status.
        /// </summary>
        static bool ProcessJob(JobQueue jq, List<string> upcs, AppDb db)
        {
            UriBuilder uribldr = new UriBuilder(Store.Esl_AperionUrl);
            if (!uribldr.Path.EndsWith("/")) uribldr.Path += "/";
            // A base URL ending in "/api" becomes "/api/{customerStoreCode}/{storeCode}". The
            // slash is added only when the base path lacks one.
            uribldr.Path += Store.Esl_AperionCustomerStoreCode + "/" + Store.Esl_AperionStoreCode;

            try
            {
                // The connectivity probe is a HEAD request to scheme, host and port only. Any HTTP
                // status counts as reachable; only an exception defers the job.
                var test = new UriBuilder(uribldr.Scheme, uribldr.Host, uribldr.Port);
                Log.Debug("testing connectivity to {uri}", test.Uri);
                HttpWebRequest req = (HttpWebRequest)(WebRequest.Create(test.Uri.OriginalString));
                req.Method = WebRequestMethods.Http.Head;
                req.Timeout = 5000;
                using (HttpWebResponse response = GetResponseWithoutException(req))
                {
                    Log.Debug("{statusCode}-{statusDescr} from {method} {uri}", (int)response.StatusCode, response.StatusCode, req.Method, test.Uri);
                }
            }
            catch (WebException we)
            {
                Log.Error(we, "Status:{0} job will be retried later Type:{1}, PosBatchId:{2} (JobId={3})", we.Status, jq.JobType, StringUtils.FormatUpc(jq.StringData1), jq.IntData1, jq.RowId);
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "{0}: job will be retried later Type:{1}, PosBatchId:{2} (JobId={3})", e.Message, jq.JobType, StringUtils.FormatUpc(jq.StringData1), jq.IntData1, jq.RowId);
                return false;
            }

            string archiveDir = Store.Esl_AperionArchiveDirectory;
            if (!System.IO.Directory.Exists(archiveDir))
            {
                System.IO.Directory.CreateDirectory(archiveDir);
                Log.Debug("created {archiveDir}", archiveDir);
            }
            // Archives are grouped into one subdirectory per day, named yyyy-MM-dd, under the
            // configured archive directory.
            archiveDir = System.IO.Path.Combine(archiveDir, String.Format("{0:yyyy-MM-dd}", DateTime.Today));
            if (!System.IO.Directory.Exists(archiveDir))
            {
                System.IO.Directory.CreateDirectory(archiveDir);
                Log.Debug("created {archiveDir}", archiveDir);
            }

            List<ProductStatus> productStatuses = db.ProductStatus.Where("1=1");
            List<ProdType> productTypes = db.ProductType.Where("1=1");
            List<string> links = new List<string>();
            DateTime start = DateTime.Now;
            try
            {
                Log.Debug("{0} Type:{1}, StringData1:{2} (JobId={3})", jq.JobType, jq.StringData1, jq.IntData1, jq.RowId);
                Log.Debug("Batch size: {0}", Store.Esl_AperionBatchSize);

                // Batch numbers are "{yyyyMMdd-HHmmss}-{RowId}-{n:00000}", so batch 3 of job row
                // 42 ends in "-42-00003". A retried job gets a new time prefix, so its batch
                // numbers never repeat earlier ones.
                var batchBase = String.Format("{0:yyyyMMdd-HHmmss}-{1}", DateTime.Now, jq.RowId);
                // Example: 2,500 UPCs with a batch size of 1,000 gives 3 batches of 1,000, 1,000
                // and 500. With no UPCs there are 0 batches, and the job still finishes as OK with
                // 0 items.
                int batchCount = (int)Math.Ceiling((double)(upcs.Count) / Store.Esl_AperionBatchSize);
                for (int n = 0; n < batchCount; n++)
                {
                    Log.Debug("generating batch {count} of {batchCount}", n + 1, batchCount);
                    var batchUpcs = upcs.Skip(n * Settings.Store.Esl_AperionBatchSize).Take(Settings.Store.Esl_AperionBatchSize);
                    var body = new AperionRequest()
                    {
                        customerStoreCode = Settings.Store.Esl_AperionCustomerStoreCode,
                        storeCode = Settings.Store.Esl_AperionStoreCode,
                        batchNo = String.Format("{0}-{1:00000}", batchBase, n + 1)
                    };
                    foreach (var upc in batchUpcs)
                    {
                        // Non-numeric UPCs are dropped silently. Parsing also removes leading
                        // zeros, so "000123" is sent as sku "123".
                        if (!long.TryParse(upc, out long parsed)) continue;
                        var item = new AperionItem() { sku = string.Format("{0:g0}", parsed) };
                        // The coupon link chain is collected fresh for each UPC.
                        links.Clear();
                        try
                        {
                            // An exception anywhere in this block is logged by the catch below,
                            // and only this UPC is left out. The batch is still sent.
                            var prod = db.Product.Get(upc);

                            // Skip products that are not type "0"
                            if (prod != null && prod.ProductType != "0") continue;

                            // Missing products, and products not valid at the POS, are sent as
                            // UNBIND_DELETE_GOODS with only the sku. Every other field is null and
                            // so is omitted.
                            bool deleteProduct = false;
                            var productStore = db.ProductStore.Get(upc, Settings.Shared.StoreNumber);
                            if (prod == null || !productStore.POSValid) deleteProduct = true;
                            if (deleteProduct)
                            {
                                body.items.Add(new AperionItem()
                                {
                                    sku = item.sku,
                                    IIS_COMMAND = "UNBIND_DELETE_GOODS",
                                });
                            }
                            else
                            {
                                var brand = db.Brand.Get(prod.BrandId.Value);
                                var pricen = db.ProductPrice.Get(upc, "N", Settings.Shared.StoreNumber);

                                var pricec = db.ProductPrice.Get(upc, "C", Settings.Shared.StoreNumber);
                                // Without a current ("C") price the UPC is left out entirely. It
                                // is not sent as a delete either.
                                if (pricec == null)
                                {
                                    Log.Warning("skipping upc {upc}: no current price", upc);
                                    continue;
                                }

                                var register4680 = db.Register4680.Get(upc, Settings.Shared.StoreNumber);

                                var psign = db.ProductSign.Get(upc);
                                var psupp = db.SupplierProduct.GetPrimary(upc, Settings.Shared.StoreNumber);
                                if (psupp == null)
                                {
                                    Log.Warning("skipping upc {upc}: no primary supplier assigned", upc);
                                    continue;
                                }

                                var supp = db.Supplier.Get(psupp.SupplierId);
                                var brandName = brand.BrandName;
                                // A sign's display brand and display description, when set,
                                // override the product's own values.
                                if (!string.IsNullOrWhiteSpace(psign?.DisplayBrand)) brandName = psign.DisplayBrand;

                                var itemName = prod.BrandItemDescription;
                                if (!string.IsNullOrWhiteSpace(psign?.DisplayDescription)) itemName = psign.DisplayDescription;

                                item.itemName = itemName;
                                item.itemShortName = register4680?.POSDescription?.Trim();
                                item.ean = item.sku;
                                item.itemStatus = productStatuses.FirstOrDefault(status => status.ProductStatusCd == prod.ProductStatus)?.ProductStatusDescription;
                                item.brand = brandName;
                                // The size keeps up to three decimals without trailing zeros: 12.5
                                // gives "12.5 OZ", 16 gives "16 OZ", and 0.3333 gives "0.333 OZ".
                                item.unit = string.Format("{0:#0.###} {1}", prod.ProductSize, prod.ProductUom);
                                item.packSize = psupp?.PackageSize == null ? (int?)null : (int)psupp.PackageSize;
                                item.supplierName = supp?.SupplierName;
                                item.supplierCode = psupp.SupplierSku;
                                if (supp.IsDsd == true) item.rsrvTxt1 = "DSD";
                                if (productStore.WIC == true) item.rsrvTxt2 = "WIC";
                                item.price1 = pricec?.Price;
                                item.price1Description = string.Format("{0:g0}", pricec?.DealQty);
                                item.rsrvTxt3 = pricec.PriceMethod;
                                // LINKCODE from 4680
                                // if zero then no coupon, if not zero then the digits is the upc of the item to scan to get the coupon
                                if (!string.IsNullOrWhiteSpace(productStore.CouponUPC))
                                {
                                    // A CouponUPC that is not numeric throws here, and the catch
                                    // below drops this UPC.
                                    long couponNumber = long.Parse(productStore.CouponUPC);
                                    item.rsrvTxt5 = string.Format("{0:g0}", couponNumber);
                                    links.Add(productStore.CouponUPC);

                                    // one more level of link code
                                    string link = productStore.CouponUPC;
                                    // Follows LinkCode from each Register4680 row to the next UPC.
                                    // It stops at a missing row, a null or zero LinkCode, or a UPC
                                    // already in the list, so a cycle such as A→B→A ends.
                                    while (true)
                                    {
                                        var linkRegister4680 = db.Register4680.Get(link, Settings.Shared.StoreNumber);
                                        if (linkRegister4680 == null || linkRegister4680.LinkCode == null || linkRegister4680.LinkCode == 0) break;
                                        var linkString = StringUtils.ExpandUpc($"{linkRegister4680.LinkCode}");
                                        if (links.Contains(linkString)) break;

                                        links.Add(linkString);
                                        link = linkString;
                                    }
                                }
                                item.rsrvDec1 = pricec?.DealPrice;
                                // MultiPriceGroup is sent only when it parses as a positive
                                // integer. Zero, blanks and text are left out.
                                if (int.TryParse(pricec?.MultiPriceGroup, out int mpg1) && mpg1 > 0) item.rsrvInt1 = mpg1;

                                var mpci = db.PosQueueItem.GetMostRecent(upc);
                                if (mpci?.batchid > 0)
                                {
                                    var pbh = db.ProductBatchHeader.Get(mpci.batchid.Value);
                                    // Promo dates come from the batch of the UPC's most recent POS
                                    // queue item, and are set only when that batch has an end
                                    // date. The times cover the whole of each day.
                                    if (pbh != null && pbh.EndDate.HasValue)
                                    {
                                        item.promoDateFrom = string.Format("{0:yyyy-MM-dd}", pbh.StartDate.Value.Date);
                                        item.promoTimeFrom = "00:00:00";
                                        item.promoDateTo = string.Format("{0:yyyy-MM-dd}", pbh.EndDate.Value.Date);
                                        item.promoTimeTo = "23:59:59";
                                    }
                                }

                                // The "N" price may be missing. Its fields are then null and
                                // omitted from the JSON.
                                item.price2 = pricen?.Price;
                                item.price2Description = string.Format("{0:g0}", pricen?.DealQty);
                                item.rsrvTxt4 = pricen?.PriceMethod;
                                item.rsrvDec2 = pricen?.DealPrice;
                                if (int.TryParse(pricen?.MultiPriceGroup, out int mpg2) && mpg2 > 0) item.rsrvInt2 = mpg2;

                                body.items.Add(item);

                                // Each link in the chain is sent as its own COUPON item right
                                // after the parent item. The same link can appear once per parent
                                // in a batch.
                                foreach (var linkUpc in links)
                                {
                                    if (!long.TryParse(linkUpc, out long linkNumber))
                                    {
                                        Log.Error("Invalid link {li}, parent upc {upc}", linkUpc, upc);
                                        continue;
                                    }
                                    var linkitem = new AperionItem() { sku = string.Format("{0:g0}", linkNumber) };
                                    linkitem.rsrvTxt6 = "COUPON";
                                    var linkProduct = db.Product.Get(linkUpc);
                                    var linkBrand = db.Brand.Get(linkProduct.BrandId.Value);
                                    var linkPrice = db.ProductPrice.Get(linkUpc, "C", Settings.Shared.StoreNumber);
                                    var linkRegister4680 = db.Register4680.Get(linkUpc, Settings.Shared.StoreNumber);
                                    var linkProductStore = db.ProductStore.Get(linkUpc, Settings.Shared.StoreNumber);
                                    linkitem.itemName = linkProduct.BrandItemDescription;
                                    linkitem.brand = linkBrand.BrandName;
                                    linkitem.rsrvTxt1 = linkPrice.PriceMethod;
                                    linkitem.price1 = linkPrice?.Price;
                                    linkitem.price1Description = string.Format("{0:g0}", linkPrice?.DealQty);
                                    // The deal price is sent in cents: 1.25 gives 125.
                                    linkitem.rsrvInt1 = Convert.ToInt32(linkPrice.DealPrice * 100);
                                    linkitem.rsrvInt2 = linkRegister4680.LinkCode == null ? (int?)null : (int)linkRegister4680.LinkCode;
                                    linkitem.rsrvInt3 = Convert.ToInt32(linkRegister4680.UserData1);
                                    linkitem.rsrvInt4 = Convert.ToInt32(linkRegister4680.UserData2);
                                    if (linkRegister4680.WeightPriceRequired) linkitem.rsrvTxt2 = "WEIGHT CHECK";
                                    if (linkRegister4680.User4) linkitem.rsrvTxt3 = "CPN LB LIMIT";
                                    if (linkRegister4680.User3) linkitem.rsrvTxt4 = "BIG CPN LIMIT";
                                    if (linkProductStore.TaxD) linkitem.rsrvTxt5 = "MIN BY DEPT";

                                    body.items.Add(linkitem);
                                }
                            }
                        }
                        catch (Exception ue)
                        {
                            Log.Error(ue, "Error processing {upc}", upc);
                        }
                    }

                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)(WebRequest.Create(uribldr.Uri.OriginalString));
                        // With write buffering off, ContentLength has to be set before
                        // GetRequestStream is called, which the code below does.
                        req.AllowWriteStreamBuffering = false;
                        req.Method = WebRequestMethods.Http.Post;
                        req.ContentType = "application/json; charset=utf-8";
                        // Five minutes per batch post.
                        req.Timeout = 300000;

                        req.Headers.Add("client-id", Store.Esl_AperionClientId);
                        req.Headers.Add("client-secret", Store.Esl_AperionClientSecret);

                        var setting = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                        string json = JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.None, setting);
                        var archiveFilename = System.IO.Path.Combine(archiveDir, body.batchNo + ".json");
                        // The payload is archived before it is sent, so even a rejected batch
                        // leaves its file behind.
                        System.IO.File.WriteAllText(archiveFilename, json);

                        byte[] data = Encoding.UTF8.GetBytes(json);
                        // This is the UTF-8 byte count, not the string length. The two differ as
                        // soon as the JSON contains non-ASCII text.
                        req.ContentLength = data.Length;

                        Log.Debug("sending batch {batchNo} to {url}, {cl} bytes", body.batchNo, req.RequestUri.OriginalString, req.ContentLength);
                        Stopwatch sw = Stopwatch.StartNew();

                        using (System.IO.Stream reqStream = req.GetRequestStream())
                        {
                            reqStream.Write(data, 0, data.Length);
                        }

                        using (HttpWebResponse response = GetResponseWithoutException(req))
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            json = reader.ReadToEnd();
                            reader.Close();

                            sw.Stop();
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                var ok = JsonConvert.DeserializeObject<SuccessResponse>(json);
                                Log.Debug("{statusCode}-{statusDescr}: storeCode:{storeCode}, itemCount:{count}, elapsed:{elap:g}", (int)response.StatusCode, response.StatusCode, ok.storeCode, ok.itemCount, sw.Elapsed);
                            }
                            else
                            {
                                Log.Error("{statusCode}-{statusDescr}: {content}", (int)response.StatusCode, response.StatusCode, json);
                                // 404: invalid store code ... we won't be able to send to this store.
                                // any other failure: the batch was not taken, the job is retried next time
                                return false;
                            }
                        }
                    }
                    catch (WebException we)
                    {
                        // GetResponseWithoutException rethrows only when there is no response, so
                        // this branch with a response is reached only from errors thrown while
                        // reading it.
                        if (we.Response != null)
                        {
                            string content = null;
                            var response = we.Response as HttpWebResponse;
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                            {
                                content = reader.ReadToEnd();
                            }
                            Log.Error("\t{statusCode}-{statusDescr}: {content}", (int)response.StatusCode, response.StatusCode, content);
                        }
                        else
                        {
                            Log.Error(we, "\t" + we.Message);
                        }
                        return false;
                    }
                    catch (Exception re)
                    {
                        Log.Error(re, re.Message);
                        return false;
                    }
                }

                TimeSpan elapsed = DateTime.Now.Subtract(start);
                Log.Information(string.Format("{0} items sent in {1} batches, total elapsed time {2:g}", upcs.Count(), batchCount, elapsed), batchCount, elapsed);
                FinishJobWithStatus(jq, string.Format("OK-{0} items sent in {1} batches, total elapsed time {2:g}", upcs.Count(), batchCount, elapsed), db);
            }
            catch (Exception e)
            {
                // An exception that escapes the batch loop ends the job with an ERROR status and
                // returns true, so the job is not retried.
                FinishJobWithStatus(jq, "ERROR: " + e.Message, db);
            }
            return true;
        }

        /// <summary>
        /// Runs one check at startup without sleeping, then sleeps so that each later check starts
        /// on a multiple of checkInterval seconds within the minute.
        /// </summary>
        static void ProcessLoop(ConsoleApp ca)
        {
            // report in the log that we're alive
            int reportAliveInterval = 900;
            // check for new jobs at the configured interval
            int checkInterval = Store.Esl_AperionCheckIntervalSeconds;

            // Shortened intervals while a debugger is attached.
            if (Debugger.IsAttached)
            {
                checkInterval = 5;
                reportAliveInterval = 15;
            }

            DateTime lastReport = DateTime.MinValue;
            DateTime lastRun = DateTime.MinValue;
            while (true)
            {
                if (lastRun != DateTime.MinValue)
                {
                    DateTime now = DateTime.Now;
                    // Example: with an interval of 30 at second 47, round = (77 / 30) * 30 = 60,
                    // so the sleep is 13 s. With an interval of 20 at second 40, round = 60 and
                    // the sleep is 20 s.
                    int round = ((now.Second + checkInterval) / checkInterval) * checkInterval;
                    int sleepMs = (round - now.Second) * 1000;
                    if (sleepMs < 1)
                    {
                        Log.Debug("correcting sleepMs from {0} to {1}", sleepMs, checkInterval * 1000);
                        sleepMs = checkInterval * 1000;
                    }
                    System.Threading.Thread.Sleep(sleepMs);
                }

                TimeSpan sinceLastReport = DateTime.Now.Subtract(lastReport);
                // The alive marker is never written on the startup pass. After that it is written
                // at most once per reportAliveInterval seconds, checked once per cycle.
                if (lastRun != DateTime.MinValue && sinceLastReport.TotalSeconds >= reportAliveInterval)
                {
                    Log.Debug(".");
                    lastReport = DateTime.Now;
                }

                try
                {
                    DateTime start = DateTime.Now;
                    int processed = CheckforJobs();
                    TimeSpan elapsed = DateTime.Now.Subtract(start);
                    if (lastRun == DateTime.MinValue)
                        Log.Debug("===== {0} jobs processed at startup, elapsed time:{1} =====", processed, elapsed.ToString("g"));
                    else
                    if (processed > 0)
                        Log.Debug("===== {0} jobs processed, elapsed time:{1} =====", processed, elapsed.ToString("g"));
                }
                catch (Exception x)
                {
                    // A failure in one cycle is logged and the loop carries on with the next
                    // cycle.
                    Log.Error(x, x.Message, x);
                }
                lastRun = DateTime.Now;

                System.GC.Collect(GC.MaxGeneration, GCCollectionMode.Default);
            }
        }

        /// <summary>
        /// Waits for sql connection to be available (every 15s until shouldStop function return true)
        /// </summary>
        /// <param name="connectString"></param>
        /// <param name="shouldStop"></param>
        /// <returns></returns>
        public static SqlConnection WaitForSqlConnection(string connectString, Func<bool> shouldStop)
        {
            // Downtime is measured from the call, not from the first failed attempt.
            DateTime disconnected = DateTime.Now;
            DateTime nextTry = DateTime.Now;

            // for each iteration, make at least one attempt to "connect" to database, if an exception gets
            // thrown, log the exception and try again every 15 seconds
            int attempt = 0;
            // shouldStop is checked only between attempts. The 15 s sleep and the connect time can
            // therefore run past the stop time.
            while (!shouldStop())
            {
                try
                {
                    // if there is a previous failure, sleep as long as necessary until retry is permitted
                    // if permitted, sleep is no-op
                    TimeSpan sleep = nextTry.Subtract(DateTime.Now);
                    // The first attempt runs at once, because nextTry starts at the time of the
                    // call.
                    if (sleep.TotalSeconds > 0) Thread.Sleep(Convert.ToInt32(sleep.TotalMilliseconds));

                    attempt++;
                    SqlConnection cn = new SqlConnection(connectString);
                    cn.Open();
                    // An outage is logged only when an earlier attempt in this call failed.
                    if (attempt > 1)
                    {
                        TimeSpan outage = DateTime.Now.Subtract(disconnected);
                        Log.Warning("connected to database after {0}h {1}m {2}s downtime", outage.Hours, outage.Minutes, outage.Seconds);
                    }
                    // The caller owns the open connection and must dispose it.
                    return cn;
                }
                catch (SqlException ex)
                {
                    Log.Error(ex, string.Format("{0} ({1}), next attempt in 15s", ex.Message, ex.Number), ex);
                    nextTry = DateTime.Now.AddSeconds(15);
                }
                catch (Exception ex)
                {
                    Log.Error("{msg}, next attempt in 15s", ex.Message);
                    nextTry = DateTime.Now.AddSeconds(15);
                }
            }
            // Reached only when shouldStop returns true before any attempt succeeds.
            return null;
        }
    }
}
