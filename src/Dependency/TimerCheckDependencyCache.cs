/*
 * SQL Server cache used when the settings choose the Timer engine. It builds on the base cache
 * over SqlConnection with a TimerCheckDependency. It borrows MsSqlDependencyCache's column
 * discovery for both the cache and the dependency command types, and it requires a row version
 * column on the dependency type. Parameters use the "@" prefix, and table and database lists come
 * from SQL Server catalog views.
 */
using System;
using System.Data.SqlClient;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;

namespace ZENMETRA.DAL.Dependency
{
    /// <summary>
    /// Created only by the provider's Initialize when EngineType is Timer, so the connection string
    /// is read with SqlConnectionStringBuilder even though the engine was chosen from settings
    /// alone.
    /// </summary>
    internal class TimerCheckDependencyCache<TCacheItemType> : NDbDependencyCacheBase<TCacheItemType, SqlConnection, TimerCheckDependency, SqlConnectionStringBuilder>
        where TCacheItemType : INDepCacheItem, new()
    {
        public TimerCheckDependencyCache(string connectionString, NDepCacheItemType cacheItemType, NDepCacheItemType dependencyItemType, bool onDemandCache)
                : base(connectionString, cacheItemType, dependencyItemType, onDemandCache) { }

        protected override string GetSqlParameterPrefix()
        {
            return "@";
        }

        /// <summary>
        /// Both command types are filled from the database through ref. The connection string is
        /// used as given, including any catalog that the provider placed in it.
        /// </summary>
        protected override void SetColumns()
        {
            MsSqlDependencyCache<TCacheItemType>.SetColumns(ref _cacheItemType, _connectionString);
            MsSqlDependencyCache<TCacheItemType>.SetColumns(ref _dependencyItemType, _connectionString);

            // A dependency type without a row version column makes this throw a plain Exception.
            if (_dependencyItemType.RowVersionColumnName.NotAssigned())
                throw new Exception("Row version column not found");
        }


        /// <summary>
        /// Returns one row per column of each user table (type 'U'), ordered by table name. The
        /// join with INFORMATION_SCHEMA.COLUMNS keeps only columns listed there.
        /// </summary>
        protected override string GetTablesCommand()
        {
            return "SELECT DISTINCT o.name tablename, C.name AS columnname FROM SYS.ALL_COLUMNS c  INNER JOIN SYS.objects o on c.object_id = o.object_id  INNER JOIN INFORMATION_SCHEMA.COLUMNS IC ON IC.TABLE_NAME = O.name AND IC.COLUMN_NAME = c.name  WHERE o.type = 'U' ORDER BY o.name";
        }

        /// <summary>
        /// Returns one row per database name on the server.
        /// </summary>
        protected override string GetDatabasesCommand()
        {
            return "SELECT name  FROM sys.sysdatabases";
        }


        /// <summary>
        /// The database is the Initial Catalog of the connection string, and the server address on
        /// the next method is its Data Source.
        /// </summary>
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
