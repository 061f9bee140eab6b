/*
 * Table<T> builds SQL text from the table name, the key columns and T's public properties, and
 * runs it through Dapper on the shared connection. Subclasses add fixed queries through the
 * protected Cn and First. Table names, key names and where clauses go into the SQL text as given,
 * while values travel as Dapper parameters. Reads take no transaction argument; Insert and Delete
 * take the caller's transaction.
 */
using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SmartGrocer.Data.AppDb
{
    /// <summary>
    /// One AppDb table: rows of T, read and written with plain Dapper SQL.
    /// </summary>
    public class Table<T>
    {
        /// <summary>
        /// Protected so subclasses can run their own statements on the same connection.
        /// </summary>
        protected readonly SqlConnection Cn;
        readonly string name;
        /// <summary>
        /// Order matters: Get pairs keyValues[i] with keys[i].
        /// </summary>
        readonly string[] keys;

        public Table(SqlConnection cn, string name, params string[] keys)
        {
            Cn = cn;
            this.name = name;
            this.keys = keys;
        }

        /// <summary>The row with these key values, in the order of the table's key columns; null if none.</summary>
        public T Get(params object[] keyValues)
        {
            var args = new DynamicParameters();
            // One value is needed per key column. With fewer values, the clause names an @k
            // parameter that was never added.
            for (int i = 0; i < keyValues.Length; i++) args.Add("k" + i, keyValues[i]);
            // For ProductStore this gives "UPC=@k0 and StoreNumber=@k1", run through First, so no
            // match gives null.
            return First(string.Join(" and ", keys.Select((key, i) => $"{key}=@k{i}")), args);
        }

        public List<T> Where(string where, object param = null)
        {
            // The clause is pasted in as is, so it may end in order by, as All uses. An empty list
            // means no rows.
            return Cn.Query<T>($"select * from {name} where {where}", param).ToList();
        }

        public void Insert(T row, IDbTransaction transaction)
        {
            // Every public property becomes a column and a parameter of the same name. ProductTag
            // gives insert into ProductTag (TagId, UPC) values (@TagId, @UPC).
            var columns = typeof(T).GetProperties().Select(p => p.Name).ToList();
            Cn.Execute($"insert into {name} ({string.Join(", ", columns)}) values (@{string.Join(", @", columns)})", row, transaction);
        }

        protected T First(string where, object param)
        {
            // QueryFirstOrDefault gives default(T), which is null for these classes, when nothing
            // matches. The where text may carry an order by that decides which row comes first.
            return Cn.QueryFirstOrDefault<T>($"select * from {name} where {where}", param);
        }
    }

    public class JobQueueTable : Table<JobQueue>
    {
        public JobQueueTable(SqlConnection cn) : base(cn, "JobQueue", "RowId") { }

        /// <summary>The oldest queued job of this type; null if none.</summary>
        public JobQueue GetNext(string jobType)
        {
            // The oldest job by CreateTmspUtc, with a lower RowId winning a tie. The job stays
            // queued until Delete removes it.
            return First("JobType=@jobType order by CreateTmspUtc, RowId", new { jobType });
        }

        public void Delete(JobQueue job, IDbTransaction transaction)
        {
            // Dapper takes @RowId from the job object, so only that row is removed, within the
            // caller's transaction.
            Cn.Execute("delete from JobQueue where RowId=@RowId", job, transaction);
        }
    }

    public class PosQueueItemTable : Table<PosQueueItem>
    {
        public PosQueueItemTable(SqlConnection cn) : base(cn, "PosQueueItem", "header_key", "upc") { }

        public List<PosQueueItem> All(int headerKey)
        {
            // Items of one POS header, sorted by upc. The list is empty when there are none.
            return Where("header_key=@headerKey order by upc", new { headerKey });
        }

        /// <summary>The item of the latest POS batch that holds this UPC; null if none.</summary>
        public PosQueueItem GetMostRecent(string upc)
        {
            // The largest header_key is taken as the latest batch.
            return First("upc=@upc order by header_key desc", new { upc });
        }
    }

    public class SupplierProductTable : Table<SupplierProduct>
    {
        public SupplierProductTable(SqlConnection cn) : base(cn, "SupplierProduct", "UPC", "StoreNumber", "SupplierId") { }

        public SupplierProduct GetPrimary(string upc, int storeNumber)
        {
            // Passes upc and storeNumber as parameters, and adds IsPrimary=1 to the clause.
            return First("UPC=@upc and StoreNumber=@storeNumber and IsPrimary=1", new { upc, storeNumber });
        }
    }
}
