/*
 * Adapts the database dependency cache base to a source that is described by a REST service
 * instead of SQL. Column, key and row-version handling is turned off for both item types, and no
 * databases or SQL commands are produced. The monitored tables come from the resource list
 * endpoint through GenericDependencyHelper, with optional Login and Logout hooks around the call.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Helper;

namespace ZENMETRA.DAL.Dependency
{
    /// <summary>
    ///     GenericDependencyCache class
    /// </summary>
    /// <typeparam name="TCacheItemType">Specifies Cache Items Type</typeparam>
    internal class GenericDependencyCache<TCacheItemType> : NDbDependencyCacheBase<TCacheItemType, SqlConnection, GenericDependency, SqlConnectionStringBuilder>
        where TCacheItemType : INDepCacheItem, new()
    {
        #region Constructors

        /// <summary>
        /// The same item type is passed for both item-type arguments of the base.
        /// </summary>
        public GenericDependencyCache(NDepCacheItemType dependencyItemType) : base(string.Empty, dependencyItemType, dependencyItemType, true)
        {
        }

        #endregion

        #region Private Methods

        protected override void SetColumns()
        {
            // Both item types get empty column and key lists with row-version execution off,
            // because no SQL command is built here.
            _cacheItemType.Columns = new string[0];
            _cacheItemType.MaxRowVersionExecute = false;
            _cacheItemType.KeyColumnNames = new string[0];
            _dependencyItemType.Columns = new string[0];
            _dependencyItemType.MaxRowVersionExecute = false;
            _dependencyItemType.KeyColumnNames = new string[0];
        }

        protected override string GetSqlParameterPrefix()
        {
            return string.Empty;
        }

        #endregion

        #region Overrode Methods

        public override NDbDependencySettings Settings
        {
            get
            {
                // This is forced off on every read, so any value a caller sets is overridden; null
                // settings are returned unchanged.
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

        /// <summary>
        ///     Returns Tables that will be monitored
        /// </summary>
        /// <returns></returns>
        public override Dictionary<string, List<string>> GetTables()
        {
            // Starts empty so the call still gets a header dictionary when no Login handler is
            // set; Login replaces it through its out parameter.
            var headerParams = new Dictionary<string, List<string>>();
            if (GenericDependencyHelper.Login.Assigned())
            {
                GenericDependencyHelper.Login(null, out headerParams);
            }
            // The URL is plain concatenation, e.g. base "api/" plus "resources" gives
            // "api/resources"; a failed call throws, so Logout is not reached.
            var result = GenericDependencyHelper.CallRestService<Dictionary<string, List<string>>>(Settings.ResourceBaseAddress + Settings.ResourceListApiAddr, HttpMethod.Get, string.Empty, headerParams);
            if (GenericDependencyHelper.Logout.Assigned())
            {
                GenericDependencyHelper.Logout(null);
            }
            return result;
        }

        /// <summary>
        ///     Returns command that will produce dependency result for tables
        /// </summary>
        /// <returns></returns>
        protected override string GetTablesCommand()
        {
            // Returns null because the tables come from the REST service, not from a command.
            return null;
        }

        public override List<string> GetDatabases()
        {
            return new List<string>();
        }

        protected override string GetDatabasesCommand()
        {
            return null;
        }

        protected override string GetDatabaseName(SqlConnectionStringBuilder builder)
        {
            return string.Empty;
        }

        protected override string GetServerAddress(SqlConnectionStringBuilder builder)
        {
            // Reports the REST base address as the server address; the builder is ignored.
            return Settings.ResourceBaseAddress;
        }

        #endregion
    }
}
