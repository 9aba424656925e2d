/*
 * Supplies the SQL Server–specific SQL text and connection-string parts to the generic dependency
 * cache base, and fills in missing column metadata for both the cached and the dependency item
 * types. SetColumns reads the system catalogs for one table's columns, primary-key flags and data
 * types. It then sets only the properties still empty: key columns, selectable columns and, when
 * MaxRowVersionExecute is set, the rowversion column. The SELECT commands built later use these
 * columns against the dbo schema.
 */
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.DAL.Dependency
{
    internal class MsSqlDependencyCache<TCacheItemType> : NDbDependencyCacheBase<TCacheItemType, SqlConnection, MsSqlDependency, SqlConnectionStringBuilder> where TCacheItemType : INDepCacheItem, new()
    {
        private const string _columnCommand = "SELECT DISTINCT C.name AS COLUMNNAME, CASE PK.is_primary_key WHEN 1 THEN '1' ELSE '0' END AS PK, IC.DATA_TYPE FROM SYS.ALL_COLUMNS c INNER JOIN SYS.objects o on c.object_id = o.object_id INNER JOIN INFORMATION_SCHEMA.COLUMNS IC ON IC.TABLE_NAME = O.name AND IC.COLUMN_NAME = c.name LEFT JOIN (select is_primary_key, IX.object_id, I.column_id \r\n\t\t\t\tfrom sys.index_columns I \r\n                INNER JOIN sys.indexes AS IX ON IX.OBJECT_ID = I.OBJECT_ID AND IX.index_id = I.index_id \r\n                AND IX.is_primary_key = 1)        PK on PK.object_id = C.object_id and PK.column_id = C.column_id WHERE o.type = 'U' AND IC.TABLE_NAME = @tableName";

        public MsSqlDependencyCache(string connectionString, NDepCacheItemType cacheItemType, NDepCacheItemType dependencyItemType, bool onDemandCache) : base(connectionString, cacheItemType, dependencyItemType, onDemandCache)
        {
        }

        protected override string GetCommandText()
        {
            // Example: Columns {Id, Name} and TableName Items give "SELECT Id, Name FROM dbo.Items
            // "; names are inserted unquoted.
            return string.Format("SELECT {0} FROM dbo.{1} ", string.Join(", ", _cacheItemType.Columns), _cacheItemType.TableName);
        }

        protected override string GetDependencyCommandText()
        {
            return string.Format("SELECT {0} FROM dbo.{1} ", string.Join(", ", _dependencyItemType.Columns), _dependencyItemType.TableName);
        }

        protected override string GetSqlParameterPrefix()
        {
            return "@";
        }

        protected override void SetColumns()
        {
            // Both item types are resolved against the same connection, and each call returns at
            // once if its type is already complete.
            SetColumns(ref _cacheItemType, _connectionString);
            SetColumns(ref _dependencyItemType, _connectionString);
        }

        internal static void SetColumns(ref NDepCacheItemType cacheItemType, string connectionString)
        {
            // The catalog query is skipped only when all three properties are set; otherwise each
            // missing one is filled on its own below.
            if (cacheItemType.Columns.Assigned() && cacheItemType.Columns.Count() > 0 &&
               cacheItemType.KeyColumnNames.Assigned() && cacheItemType.KeyColumnNames.Count() > 0 &&
               cacheItemType.RowVersionColumnName.Assigned())
            {
                return;
            }

            var dtColumns = new DataTable();
            var da = new SqlDataAdapter(_columnCommand, connectionString);
            // A null table name is sent as DBNull, which matches no rows, so the arrays filled
            // below come out empty.
            da.SelectCommand.Parameters.AddWithValue("@tableName", (object)cacheItemType.TableName ?? DBNull.Value);
            try
            {
                da.SelectCommand.Connection.Open();
                da.Fill(dtColumns);
                //keys
                if (cacheItemType.KeyColumnNames.NotAssigned() || cacheItemType.KeyColumnNames.Count() == 0)
                {
                    // A timestamp column is never treated as a key, even if it sits in the primary
                    // key.
                    cacheItemType.KeyColumnNames = dtColumns.Rows.Cast<DataRow>().Where(r => r["PK"].ToString() == "1" && r["DATA_TYPE"].ToString() != "timestamp")
                                            .Select(r => r["COLUMNNAME"].ToString()).ToArray();
                }
                //columns
                if (cacheItemType.Columns.NotAssigned() || cacheItemType.Columns.Count() == 0 )
                {
                    // Columns of type text, ntext or image are left out of the generated SELECT.
                    cacheItemType.Columns = dtColumns.Rows.Cast<DataRow>().Where(r => !impermissibleColumnTypes.Contains(r["DATA_TYPE"].ToString()))
                        .Select(r => r["COLUMNNAME"].ToString()).ToArray();
                }
                // FirstOrDefault leaves the name null when the table has no timestamp column, so
                // the check at the top fails again and the query reruns on the next call.
                if (cacheItemType.RowVersionColumnName.NotAssigned() && cacheItemType.MaxRowVersionExecute)
                {
                    //rowversion
                    cacheItemType.RowVersionColumnName = dtColumns.Rows.Cast<DataRow>().Where(r => r["DATA_TYPE"].ToString() == "timestamp")
                        .Select(r => r["COLUMNNAME"].ToString()).FirstOrDefault();
                }
            }
            finally
            {
                // Open may have thrown before the connection opened, so Close runs only on an open
                // connection.
                if (da.SelectCommand.Connection.State == ConnectionState.Open)
                {
                    da.SelectCommand.Connection.Close();
                }
                da.Dispose();
                dtColumns.Dispose();
            }
        }

        private static string[] impermissibleColumnTypes = new string[] { "text", "ntext", "image" };

        protected override string GetTablesCommand()
        {
            // Lists every user table with each of its columns, ordered by table name.
            return @"SELECT DISTINCT o.name tablename, C.name AS columnname FROM SYS.ALL_COLUMNS c 
            INNER JOIN SYS.objects o on c.object_id = o.object_id 
            INNER JOIN INFORMATION_SCHEMA.COLUMNS IC ON IC.TABLE_NAME = O.name AND IC.COLUMN_NAME = c.name 
            WHERE o.type = 'U' ORDER BY o.name";
        }

        protected override string GetDatabasesCommand()
        {
            return "SELECT name " +
              " FROM sys.sysdatabases";
        }

        protected override string GetDatabaseName(SqlConnectionStringBuilder builder)
        {
            return builder.InitialCatalog;
        }

        protected override string GetServerAddress(SqlConnectionStringBuilder builder)
        {
            return builder.DataSource;
        }
    }
}
