using AperionStub;
using CTS.Common;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using SqlServerStub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExportAperion.Tests
{
    /// <summary>
    /// The program's own Main and CheckforJobs (one check of ProcessLoop), run against both stand-ins on
    /// AppDb.sql and sample.sql, with the shipped settings pointed at them.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// The type is reached by its assembly-qualified name, and its private static Main and
        /// CheckforJobs are found with BindingFlags.NonPublic | BindingFlags.Static.
        /// </summary>
        static readonly Type Program = Type.GetType("ExportAperion.Program, ExportAperion");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, database,
        /// archive and settings, and Dispose deletes them all.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("ExportAperion").FullName;
        readonly JObject settings = JObject.Parse(File.ReadAllText("settings.json"));
        readonly JToken store;
        readonly TdsServer sql;
        readonly AperionServer aperion;

        public JobTests()
        {
            sql = new TdsServer(0, Path.Combine(dir, "AppDb.sqlite"), "AppDb.sql", "sample.sql");
            settings["Connection"]["AppConnectString"] = $"Server=127.0.0.1,{sql.Port};User ID=sa;Password=test;Encrypt=false";
            store = settings["Store"];
            // An HttpListener prefix needs a concrete port, so FreePort supplies one.
            store["Esl_AperionUrl"] = $"http://127.0.0.1:{FreePort()}/";
            store["Esl_AperionArchiveDirectory"] = Path.Combine(dir, "archive");
            aperion = new AperionServer((string)store["Esl_AperionUrl"], (string)store["Esl_AperionClientId"], (string)store["Esl_AperionClientSecret"],
                $"{store["Esl_AperionCustomerStoreCode"]}/{store["Esl_AperionStoreCode"]}");
        }

        public void Dispose()
        {
            aperion.Dispose();
            sql.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Start_refuses_a_DC_install_a_disabled_or_incomplete_setup_and_a_second_copy()
        {
            // Each change is undone before the next one, so only one condition is wrong at each
            // RefusedStart and its own message can be asserted.
            settings["StoreType"] = "DC";
            Assert.Contains("Only allowed for InstallTypes 'CS' and 'SS'", RefusedStart());
            settings["StoreType"] = "SS";
            store["Esl_AperionEnabled"] = false;
            Assert.Contains("Esl_AperionEnabled=false", RefusedStart());
            store["Esl_AperionEnabled"] = true;
            // A single space must also count as not set.
            store["Esl_AperionCustomerStoreCode"] = " ";
            Assert.Contains("Esl_AperionCustomerStoreCode not set", RefusedStart());
            store["Esl_AperionCustomerStoreCode"] = "CUST1";
            // This instance holds the global mutex named after the entry assembly, so the Main
            // started by RefusedStart finds it already created and refuses; leaving the using
            // releases it.
            using (var first = new ConsoleApp(new[] { SettingsFile() }, false))
            {
                Assert.True(first.AcquireMutex());
                Assert.Contains("already running", RefusedStart());
            }
        }

        [Fact]
        public void StringUtils_shows_upcs_without_leading_zeros_and_expands_link_codes()
        {
            // "PosBatch" has non-digits and comes back unchanged, "0000000012345" loses its eight
            // leading zeros, and "99002" gains eight zeros to reach 13 characters.
            Assert.Equal("PosBatch", StringUtils.FormatUpc("PosBatch"));
            Assert.Equal("12345", StringUtils.FormatUpc("0000000012345"));
            Assert.Equal("0000000099002", StringUtils.ExpandUpc("99002"));
        }

        [Fact]
        public void Unknown_job_moves_to_history_with_an_error()
        {
            // The count is 0 even though the job leaves the queue, because a job that ends in an
            // error row in JobHistory is not counted.
            Assert.Equal(0, CheckforJobs(4));
            Assert.Equal(new[] { "ERROR: StringData1:Bogus unexpected." }, Db("select CompletedStatus from JobHistory where RowId=4"));
            Assert.Empty(Db("select RowId from JobQueue"));
        }

        [Fact]
        public void PosBatch_job_sends_the_batch_items_and_an_unprocessed_batch_waits()
        {
            // Job 5 is not counted and stays in JobQueue, because its batch has not been
            // processed.
            Assert.Equal(1, CheckforJobs(1, 5));
            var items = Items();
            Assert.Equal(5, items.Count);
            Assert.Equal(2.99m, (decimal)items["12345"]["price1"]);
            Assert.Equal(2.49m, (decimal)items["12345"]["price2"]);
            Assert.Equal("2026-12-01", (string)items["12345"]["promoDateFrom"]);
            Assert.Equal("2026-12-31", (string)items["12345"]["promoDateTo"]);
            Assert.Null(items["23456"]["promoDateTo"]);
            Assert.Equal(75, (int)items["99001"]["rsrvInt1"]); // the coupon's deal price 0.75 in cents
            Assert.Equal("COUPON", (string)items["99002"]["rsrvTxt6"]); // linked on by the first coupon's LinkCode
            Assert.Equal("UNBIND_DELETE_GOODS", (string)items["34567"]["IIS_COMMAND"]);
            // The archive holds one dated folder, named yyyy-MM-dd after today.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "archive", $"{DateTime.Today:yyyy-MM-dd}"), "*.json"));
            Assert.StartsWith("OK-4 items sent in 1 batches", Db("select CompletedStatus from JobHistory where RowId=1").Single());
            Assert.Equal(new[] { "5" }, Db("select RowId from JobQueue"));
        }

        [Fact]
        public void Load_job_sends_every_store_upc_in_batches_of_the_batch_size_each_with_its_own_batchNo()
        {
            // Job 2's six items at two per batch make 3 batches, and job 3 adds 1 more, so 4
            // distinct batchNo values are expected.
            store["Esl_AperionBatchSize"] = 2;
            Assert.Equal(2, CheckforJobs(2, 3));
            Assert.Equal(4, aperion.Received.Select(body => (string)body["batchNo"]).Distinct().Count());
            Assert.StartsWith("OK-6 items sent in 3 batches", Db("select CompletedStatus from JobHistory where RowId=2").Single());
        }

        [Fact]
        public void TempGroup_job_sends_the_tag_items_and_deletes_the_tag()
        {
            Assert.Equal(1, CheckforJobs(3));
            Assert.Equal(new[] { "12345", "99001", "99002", "23456" }, Items().Keys);
            // The union all returns nothing only if both the tag and its product links are gone.
            Assert.Empty(Db("select TagId from ProductTag union all select TagId from Tag"));
            Assert.StartsWith("OK-2 items sent in 1 batches", Db("select CompletedStatus from JobHistory where RowId=3").Single());
        }

        [Fact]
        public void Job_stays_queued_while_Aperion_refuses_the_store_or_the_batch_or_is_unreachable_and_is_sent_later()
        {
            // The original values are saved so each can be restored after its failing check.
            var url = store["Esl_AperionUrl"];
            var storeCode = store["Esl_AperionStoreCode"];
            var secret = store["Esl_AperionClientSecret"];
            store["Esl_AperionStoreCode"] = "UNKNOWN";
            Assert.Equal(0, CheckforJobs(3));
            store["Esl_AperionStoreCode"] = storeCode;
            store["Esl_AperionClientSecret"] = "wrong";
            Assert.Equal(0, CheckforJobs(3));
            store["Esl_AperionClientSecret"] = secret;
            store["Esl_AperionUrl"] = $"http://127.0.0.1:{FreePort()}/";
            Assert.Equal(0, CheckforJobs(3));
            Assert.Equal(new[] { "3" }, Db("select RowId from JobQueue"));
            store["Esl_AperionUrl"] = url;
            // Once the URL is restored, the same queued job 3 goes through.
            Assert.Equal(1, CheckforJobs(3));
            Assert.Equal(4, Items().Count); // the tag's products, kept until they are sent
            Assert.Empty(Db("select RowId from JobQueue"));
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is read and then released
        /// for a listener to use.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        string SettingsFile()
        {
            var file = Path.Combine(dir, "settings.json");
            // The file is rewritten on every call, so setting changes made since the last run take
            // effect.
            File.WriteAllText(file, settings.ToString());
            return file;
        }

        /// <summary>Main with these settings must return -1 at once; returns what it logged.</summary>
        string RefusedStart()
        {
            // Main's log output is captured by swapping the process-wide Console.Out, which the
            // finally block restores even when an assertion fails.
            var stdout = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Main runs on a pool thread so that a Main that fails to refuse and keeps running
                // is bounded by the 30-second wait; its args array is wrapped in an object[]
                // because Invoke takes the parameter list.
                var main = Task.Run(() => Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { SettingsFile() } }));
                Assert.True(main.Wait(TimeSpan.FromSeconds(30)), "Main did not refuse to start");
                Assert.Equal(-1, main.Result);
                return log.ToString();
            }
            finally
            {
                Console.SetOut(stdout);
            }
        }

        /// <summary>One check of the queue as ProcessLoop makes it, with only these jobs of sample.sql queued.</summary>
        int CheckforJobs(params int[] jobs)
        {
            // For example, CheckforJobs(1, 5) runs "delete from JobQueue where RowId not in
            // (1,5)", and the deleted rows stay gone for the rest of this test.
            Db($"delete from JobQueue where RowId not in ({string.Join(",", jobs)})");
            // ConsoleApp loads the settings file and sets the logger as Main does, but no mutex is
            // taken here.
            using (new ConsoleApp(new[] { SettingsFile() }, false))
            {
                return (int)Program.GetMethod("CheckforJobs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
        }

        Dictionary<string, JToken> Items()
        {
            // Items are keyed by sku across all accepted bodies, so a sku sent twice makes
            // ToDictionary throw.
            return aperion.Received.SelectMany(body => body["items"]).ToDictionary(item => (string)item["sku"]);
        }

        /// <summary>The first column of the rows, read straight from the stand-in's SQLite file.</summary>
        List<string> Db(string query)
        {
            // With pooling off, no pooled connection keeps the SQLite file open after this query,
            // so Dispose can delete the folder.
            using (var cn = new SqliteConnection($"Data Source={dir}/AppDb.sqlite;Pooling=false"))
            {
                cn.Open();
                var rows = new List<string>();
                using (var reader = new SqliteCommand(query, cn).ExecuteReader())
                {
                    while (reader.Read()) rows.Add(reader.GetValue(0).ToString());
                }
                return rows;
            }
        }
    }
}
