/*
 * Builds the Oracle SQL text for a dependency cache over a cache table and a dependency table, and
 * fills in missing table metadata, through overrides that a shared base class calls. SELECT
 * statements are formed from the configured columns, with an optional OWNER prefix taken from
 * TableSpace. When the columns, key columns or row version column are not configured, SetColumns
 * reads them from the ALL_TAB_COLUMNS and ALL_CONSTRAINTS views and writes them back onto the
 * NDepCacheItemType objects. Table and database listings come from ALL_TAB_COLUMNS and dba_users,
 * and the connection's user stands for the database.
 */
using System;
using System.Data;
using System.Linq;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using Oracle.ManagedDataAccess.Client;

namespace ZENMETRA.DAL.Dependency
{
    internal class OracleSqlDependencyCache<TCacheItemType> : NDbDependencyCacheBase<TCacheItemType, OracleConnection, OracleSqlDependency, OracleConnectionStringBuilder>
        where TCacheItemType : INDepCacheItem, new()
    {
        #region Declerations

        /// <summary>
        /// {0} is the table name and {1} an optional " AND OWNER = ..." filter, placed in both the
        /// constraint subquery and the outer WHERE. The table name is compared with =, so it must
        /// be written in the case the view stores. PK is '1' only for columns of a primary key
        /// constraint.
        /// </summary>
        private const string _columnCommand = @"select DISTINCT C.COLUMN_NAME COLUMNNAME, CASE constraint_type WHEN 'P' THEN '1' ELSE '0' END PK, DATA_TYPE 
                                            from ALL_TAB_COLUMNS C
                                            LEFT JOIN 
                                                 (SELECT cols.column_name, table_name, OWNER TABLEOWNER, cons.constraint_type
                                                    FROM all_constraints cons 
                                                    NATURAL JOIN all_cons_columns cols
                                                    WHERE cons.constraint_type = 'P' {1}) T 
                                                          ON T.TABLE_NAME = C.TABLE_NAME AND T.COLUMN_NAME = C.COLUMN_NAME AND C.OWNER = T.TABLEOWNER
                                            where C.TABLE_NAME='{0}' {1}";

        #endregion Declerations

        #region Constructor / Destructor

        public OracleSqlDependencyCache(string connectionString, NDepCacheItemType cacheItemType, NDepCacheItemType dependencyItemType, bool onDemandCache)
            : base(connectionString, cacheItemType, dependencyItemType, onDemandCache)
        { }

        #endregion Constructor / Destructor

        public override NDbDependencySettings Settings
        {
            get
            {
                // Every read sets RecycleObjectsAfterEventFire to false on the settings object,
                // overriding the value the EngineType setter chose, so objects are never recycled
                // after an event for this engine. A null Settings is returned as is.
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

        protected override string GetCommandText()
        {
            // Example: Columns {"ID", "NAME"}, TableSpace "HR" and TableName "EMP" give "SELECT
            // ID, NAME FROM HR.EMP "; with no TableSpace the table name stands alone. Columns must
            // already be filled, which SetColumns does.
            return string.Format("SELECT {0} FROM {1}{2} ", string.Join(", ", _cacheItemType.Columns), GetUserName(_cacheItemType), _cacheItemType.TableName);
        }

        protected override string GetDependencyCommandText()
        {
            return string.Format("SELECT {0} FROM {1}{2} ", string.Join(", ", _dependencyItemType.Columns), GetUserName(_dependencyItemType), _dependencyItemType.TableName);
        }

        protected override string GetDependencyRuntimeCriteria(string criteria)
        {
            // Returns null for whatever criteria is passed in.
            return null;
        }

        protected override string GetSqlParameterPrefix()
        {
            // Oracle bind variables are written with a colon, as in :ID.
            return ":";
        }

        protected override void SetColumns()
        {
            // Both item types are completed against the connection string that was given to the
            // constructor.
            SetColumns(ref _cacheItemType);
            SetColumns(ref _dependencyItemType);
        }

        protected override string GetTablesCommand()
        {
            string sCmd = "select TABLE_NAME tablename, COLUMN_NAME columnname from ALL_TAB_COLUMNS ";
            if (_cacheItemType.TableSpace.Assigned())
            {
                // Single quotes in TableSpace are doubled so the value stays a single SQL string
                // literal. With no TableSpace, the listing covers every owner the user can see.
                sCmd = string.Format("{0} WHERE OWNER = '{1}'", sCmd, _cacheItemType.TableSpace.Replace("'", "''"));
            }
            return sCmd;
        }

        protected override string GetDatabasesCommand()
        {
            return "select USERNAME name from dba_users";
        }

        protected override string GetDatabaseName(OracleConnectionStringBuilder builder)
        {
            // The user ID serves as the database name, which matches the USERNAME list that
            // GetDatabasesCommand returns.
            return builder.UserID;
        }

        protected override string GetServerAddress(OracleConnectionStringBuilder builder)
        {
            return builder.DataSource;
        }

        internal void SetColumns(ref NDepCacheItemType cacheItemType)
        {
            SetColumns(ref cacheItemType, _connectionString);
        }

        #region Static Funktions

        internal static void SetColumns(ref NDepCacheItemType cacheItemType, string connectionString)
        {
            // Skips the query only when columns, key columns and the row version name are all set;
            // RowIdColumnName is not checked here. If any of the three is missing, the lookup
            // runs, but only missing values are overwritten.
            if (cacheItemType.Columns.Assigned() && cacheItemType.Columns.Count() > 0 &&
                cacheItemType.KeyColumnNames.Assigned() && cacheItemType.KeyColumnNames.Count() > 0 &&
                cacheItemType.RowVersionColumnName.Assigned())
            {
                return;
            }

            DataTable dt = new DataTable();
            //inner join ile rowversion kequi veren tab;olarin karisabilmesi ihtimali var
            //bu sebeple tablespace verilmisse kullanilsin
            string sTableSpaceFilter = string.Empty;
            if (cacheItemType.TableSpace.Assigned())
            {
                sTableSpaceFilter = string.Format(" AND OWNER = '{0}'", cacheItemType.TableSpace.Replace("'", "''"));
            }
            OracleDataAdapter da = new OracleDataAdapter(string.Format(_columnCommand, cacheItemType.TableName.Replace("'", "''"), sTableSpaceFilter), connectionString);
            try
            {
                // The connection is opened inside try, so the finally block still disposes the
                // adapter and table when the open fails.
                da.SelectCommand.Connection.Open();
                da.Fill(dt);
                if (cacheItemType.KeyColumnNames.NotAssigned() || cacheItemType.KeyColumnNames.Count() == 0)
                {
                    // Key columns are the primary key columns whose DATA_TYPE is not exactly
                    // "timestamp"; a table with no primary key gives an empty array.
                    cacheItemType.KeyColumnNames = dt.Rows.Cast<DataRow>()
                                                        .Where(r => r["PK"].ToString() == "1" && r["DATA_TYPE"].ToString() != "timestamp")
                                                        .Select(r => r["COLUMNNAME"].ToString())
                                                                    .ToArray<string>();
                }
                if (cacheItemType.Columns.NotAssigned() || cacheItemType.Columns.Count() == 0)
                {
                    // With no configured columns, every column from the view is used, so the
                    // generated SELECT reads them all.
                    cacheItemType.Columns = dt.Rows.Cast<DataRow>()
                                                        .Select(r => r["COLUMNNAME"].ToString())
                                                                    .ToArray<string>();
                }
                if (cacheItemType.RowVersionColumnName.NotAssigned())
                {
                    // The row version column is the one named rv in any case; FirstOrDefault
                    // leaves null when the table has no such column.
                    cacheItemType.RowVersionColumnName = dt.Rows.Cast<DataRow>()
                                                                .Where(r => r["COLUMNNAME"].ToString().ToLowerInvariant() == "rv")
                                                                .Select(r => r["COLUMNNAME"].ToString())
                                                                    .FirstOrDefault<string>();
                }
                if (cacheItemType.RowIdColumnName.NotAssigned())
                {
                    // ROWID is Oracle's row address pseudo-column, used as the row id unless
                    // another column is configured.
                    cacheItemType.RowIdColumnName = "ROWID";
                }
            }
            finally
            {
                if (da.SelectCommand.Connection.State == ConnectionState.Open)
                {
                    da.SelectCommand.Connection.Close();
                }
                da.Dispose();
                dt.Dispose();
            }
        }

        #endregion Static Funktions

        #region Helper Functions

        private string GetUserName(NDepCacheItemType itemType)
        {
            string sUserName = string.Empty;
            if (itemType.TableSpace.Assigned())
            {
                // Example: TableSpace "HR" gives "HR.", and the trailing dot lets the result go
                // straight in front of the table name.
                sUserName = itemType.TableSpace + ".";
            }
            return sUserName;
        }

        #endregion Helper Functions
    }
}
