/*
 * Supplies the PostgreSQL SQL text and table metadata for a dependency cache over a cache table
 * and a dependency table, through overrides that a shared base class calls. SELECT statements are
 * built from the configured columns, with an optional schema prefix taken from TableSpace. When
 * columns, key columns or the row version column are missing, SetColumns first makes sure the
 * table has an rv timestamp column by calling AddRowVersionColumn. It then reads column and
 * primary key information from information_schema and fills in only the values that are missing.
 * Connection details come from the Npgsql builder's Host and Database.
 */
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using Npgsql;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace ZENMETRA.DAL.Dependency
{
    internal class PostgreSqlDependencyCache<TCacheItemType> : NDbDependencyCacheBase<TCacheItemType, NpgsqlConnection, PostgreSqlDependency, NpgsqlConnectionStringBuilder>
        where TCacheItemType : INDepCacheItem, new()
    {
        #region Declerations

        /// <summary>
        /// ilike makes the table match case-insensitive; _ and % in the name are escaped, so they
        /// match only themselves.
        /// Only primary key constraints are joined, so all other columns get PK '0'.
        /// </summary>
        private const string _columnCommand = "select DISTINCT C.column_name COLUMNNAME, CASE T.constraint_type WHEN 'PRIMARY KEY' THEN '1' ELSE '0' END PK, DATA_TYPE " +
                        " from information_schema.columns C " +
                        " LEFT JOIN (select tc.table_schema, tc.table_name, kc.column_name, tc.constraint_type \t\tfrom information_schema.table_constraints tc " +
                        "\t\t   inner join information_schema.key_column_usage kc on kc.table_name = tc.table_name and kc.table_schema = tc.table_schema " +
                        "\t\t   and kc.constraint_name = tc.constraint_name \t\twhere tc.constraint_type = 'PRIMARY KEY' ) T " +
                        "\t  ON C.table_schema = t.table_schema and C.table_name = T.table_name AND C.column_name = T.column_name " +
                        " where C.table_name ilike '{0}';";

        #endregion Declerations

        #region Constructor / Destructor

        public PostgreSqlDependencyCache(string connectionString, NDepCacheItemType cacheItemType, NDepCacheItemType dependencyItemType, bool onDemandCache)
            : base(connectionString, cacheItemType, dependencyItemType, onDemandCache)
        { }

        #endregion Constructor / Destructor

        protected override string GetCommandText()
        {
            // Example: Columns {"id", "name"}, TableSpace "sales" and TableName "orders" give
            // "SELECT id, name FROM sales.orders "; with no TableSpace, the server's search path
            // resolves the table.
            return string.Format("SELECT {0} FROM {1}{2} ", string.Join(", ", _cacheItemType.Columns), GetUserName(_cacheItemType), _cacheItemType.TableName);
        }

        protected override string GetDependencyCommandText()
        {
            // The schema prefix comes from the dependency item's own TableSpace.
            return string.Format("SELECT {0} FROM {1}{2} ", string.Join(", ", _dependencyItemType.Columns), GetUserName(_dependencyItemType), _dependencyItemType.TableName);
        }

        protected override string GetSqlParameterPrefix()
        {
            // Npgsql accepts named parameters written with a colon, as in :id.
            return ":";
        }

        protected override void SetColumns()
        {
            // Both item types are completed against the connection string that was given to the
            // constructor.
            SetColumns(ref _cacheItemType, _connectionString);
            SetColumns(ref _dependencyItemType, _connectionString);
        }

        protected override string GetTablesCommand()
        {
            // Only the public schema is listed, whatever TableSpace is set to.
            return "select table_name tablename, column_name columnname from information_schema.columns C where table_schema ='public' ";
        }

        protected override string GetDatabasesCommand()
        {
            // pg_database lists every database on the server, including template databases.
            return "SELECT datname as name FROM pg_database";
        }

        protected override string GetDatabaseName(NpgsqlConnectionStringBuilder builder)
        {
            return builder.Database;
        }

        protected override string GetServerAddress(NpgsqlConnectionStringBuilder builder)
        {
            return builder.Host;
        }

        public override NDbDependencySettings Settings
        {
            get 
            {
                // Every read sets RecycleObjectsAfterEventFire to false on the settings object, so
                // objects are never recycled after an event for this engine; a null Settings is
                // returned as is.
                if (base.Settings.Assigned())
                {
                    base.Settings.RecycleObjectsAfterEventFire = false;
                }
                return base.Settings;
            }
            set
            {
                base.Settings = value;
            }
        }

        #region Static Functions

        internal static void SetColumns(ref NDepCacheItemType cacheItemType, string connectionString)
        {
            // Returns early only when columns, key columns and the row version name are all set;
            // otherwise the table may be altered below before any metadata is read.
            if (cacheItemType.Columns.Assigned() && cacheItemType.Columns.Count() > 0 &&
                cacheItemType.KeyColumnNames.Assigned() && cacheItemType.KeyColumnNames.Count() > 0 &&
                cacheItemType.RowVersionColumnName.Assigned())
            {
                return;
            }

            // Runs before the metadata query so that an rv column added here shows up in the
            // result and is picked as RowVersionColumnName. The name is lowercased to match how
            // PostgreSQL stores unquoted identifiers.
            AddRowVersionColumn(connectionString, cacheItemType.TableName.ToLowerInvariant());
            DataTable dt = new DataTable();
            // Example: "order_items" is searched as 'order\_items', which matches ORDER_ITEMS or
            // order_items but not orderXitems. No schema filter is applied, so same-named tables
            // in several schemas give their columns together, and DISTINCT drops exact duplicates.
            NpgsqlDataAdapter da = new NpgsqlDataAdapter(string.Format(_columnCommand, cacheItemType.TableName.Replace("'", "''").Replace("_", "\\_").Replace("%", "\\%")), connectionString);
            try
            {
                da.SelectCommand.Connection.Open();
                da.Fill(dt);
                if (cacheItemType.KeyColumnNames.NotAssigned() || cacheItemType.KeyColumnNames.Count() == 0)
                {
                    // Primary key columns whose type starts with "timestamp" are left out;
                    // information_schema spells the types in full, such as "timestamp without time
                    // zone".
                    cacheItemType.KeyColumnNames = dt.Rows.Cast<DataRow>()
                                                        .Where(r => r["PK"].ToString() == "1" && !r["DATA_TYPE"].ToString().StartsWith("timestamp"))
                                                        .Select(r => r["COLUMNNAME"].ToString())
                                                                    .ToArray<string>();
                }
                if (cacheItemType.Columns.NotAssigned() || cacheItemType.Columns.Count() == 0)
                {
                    // With no configured columns, every column of the table is used, so the
                    // generated SELECT reads them all.
                    cacheItemType.Columns = dt.Rows.Cast<DataRow>()
                                                        .Select(r => r["COLUMNNAME"].ToString())
                                                                    .ToArray<string>();
                }
                if (cacheItemType.RowVersionColumnName.NotAssigned())
                {
                    // After AddRowVersionColumn this normally finds rv; FirstOrDefault gives null
                    // if no such column is returned.
                    cacheItemType.RowVersionColumnName = dt.Rows.Cast<DataRow>()
                                                                .Where(r => r["COLUMNNAME"].ToString().ToLowerInvariant() == "rv")
                                                                .Select(r => r["COLUMNNAME"].ToString())
                                                                    .FirstOrDefault<string>();
                }
                if (cacheItemType.RowIdColumnName.NotAssigned())
                {
                    // oid is the PostgreSQL object identifier system column, used as the row id
                    // unless another column is configured.
                    cacheItemType.RowIdColumnName = "oid";
                }
            }
            finally
            {
                // Runs even when Open or Fill throws, so the connection is closed and the adapter
                // and table are disposed in every case.
                if (da.SelectCommand.Connection.State == ConnectionState.Open)
                {
                    da.SelectCommand.Connection.Close();
                }
                da.Dispose();
                dt.Dispose();
            }
        }

        #endregion Static Functions

        #region Helper Functions

        private string GetUserName(NDepCacheItemType itemType)
        {
            string sUserName = string.Empty;
            if (itemType.TableSpace.Assigned())
            {
                // Example: TableSpace "sales" gives "sales.", and the trailing dot lets the result
                // go straight in front of the table name.
                sUserName = itemType.TableSpace + ".";
            }
            return sUserName;
        }

        /// <summary>
        /// Dependency tablosuna alan ekleme islemini yapar. EF bu alanin mevcudiyetine bakmaz. 
        /// Bu sebepten dolayi ekleme kontrolud buradan yapilir ve gerektiginde hareket edilir.
        /// </summary>
        /// <param name="connStr">dependency tablosunun bulundugu baglantinin connectionString degeri</param>
        /// <param name="tableName">dependency tablosunun ismi</param>
        private static void AddRowVersionColumn(string connStr, string tableName)
        {
            // The name is escaped in two ways: as a string literal with single quotes doubled, for
            // the information_schema check, and as a double-quoted identifier with inner double
            // quotes doubled, for the ALTER and UPDATE statements. A quoted identifier matches the
            // name exactly as passed, which is why SetColumns passes it lowercased.
            string sLiteral = tableName.Replace("'", "''");
            string sIdentifier = "\"" + tableName.Replace("\"", "\"\"") + "\"";
            // The DO block adds the column only when no table of that name, in any schema, already
            // has a column named rv. Its steps run in order: add the column, set current_timestamp
            // as the default for new rows, stamp all existing rows, and only then set NOT NULL,
            // which would fail while existing rows still held null.
            string sSql = "do $$ DECLARE rc int;  BEGIN rc := (select count(*) from information_schema.columns where table_name = '" + sLiteral + "' and column_name = 'rv');  IF rc = 0 THEN   " +
                        "\tALTER TABLE " + sIdentifier + " ADD COLUMN rv timestamp without time zone; " +
                        "\tALTER TABLE " + sIdentifier + " ALTER COLUMN rv SET DEFAULT current_timestamp; " +
                        "\tUPDATE " + sIdentifier + " set rv = current_timestamp; " +
                        "\tALTER TABLE " + sIdentifier + " ALTER COLUMN rv SET NOT NULL; END IF; END; $$; ";

            PostgreSqlDependency.ExecuteNonQuery(connStr, sSql);
        }

        #endregion Helper Functions
    }
}
