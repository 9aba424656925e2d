/*
 * Gives subclasses a single entry point to a change-tracking cache. Each distinct connection
 * string gets its own engine-specific cache, built lazily under a reader/writer lock and kept in a
 * dictionary. The engine is chosen from the settings or from the connection-string keys.
 * Subclasses steer everything through virtual hooks: settings, connection string, runtime
 * criteria, command types, row version and on-demand mode. Events from the inner caches are
 * re-raised with the provider as sender, so subscribers never see the inner cache object.
 */
using System;
using System.Collections.Generic;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.Common.Utils.Extensions;
using Npgsql;
using System.Data.SqlClient;
using System.Threading;
using System.Data.Common;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.DAL.Dependency.Enums;

namespace ZENMETRA.DAL.Dependency
{
    /// <summary>
    /// Base provider. Every public call first resolves CurrentDbDependencyCache for the connection
    /// string that GetConnectionString returns at that moment, then delegates to it with the
    /// criteria from the overridable hooks.
    /// </summary>
    public abstract class NDbDependencyCacheProviderBase<TCacheItemType> : IDisposable
            where TCacheItemType : INDepCacheItem, new()
    {
        /// <summary>
        /// Subscribers receive the provider, not the inner cache, as sender, because the private
        /// handlers below re-raise these events with this.
        /// </summary>
        public event CacheDataChangeOccure OnCacheDataChangeOccured;
        public event CommandExecutionError OnCommandExecutionError;
        public event DependencyStart OnDependencyStart;
        public event DependencyStop OnDependencyStop;


        /// <summary>
        /// The Id depends on both the current connection string, which picks the cache, and on the
        /// runtime criteria.
        /// </summary>
        public string Id {
            get {
                return CurrentDbDependencyCache.GetId(GetRuntimeCriteria());
            }
        }

        public string ServiceName
        {
            get
            {
                return CurrentDbDependencyCache.GetServiceName(GetRuntimeCriteria());
            }
        }

        public string DatabaseName {
            get {
                return CurrentDbDependencyCache.DatabaseName;
            }
        }
        public string ServerAddress {
            get {
                return CurrentDbDependencyCache.ServerAddress;
            }
        }


        /// <summary>
        /// SupportsRecursion lets a thread that already holds this lock enter it again, for example
        /// if an override called from Initialize reads CurrentDbDependencyCache.
        /// </summary>
        readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// One cache per connection-string hash code, owned by this provider instance. Entries are
        /// added only in CurrentDbDependencyCache and are removed only all at once by DisposeAll.
        /// </summary>
        internal Dictionary<int, INdbDependencyCache<TCacheItemType>> _dbDependencyCache = new Dictionary<int, INdbDependencyCache<TCacheItemType>>();

        /// <summary>
        /// Keys are passed through unchanged together with both criteria strings. How they map to
        /// an item is up to the engine-specific cache.
        /// </summary>
        public TCacheItemType Get(params string[] keys)
        {
            return CurrentDbDependencyCache.Get(GetRuntimeCriteria(), GetDependencyRuntimeCriteria(), keys);
        }

        /// <summary>
        /// If starting fails, the cache entry for the current runtime criteria is disposed before
        /// the exception is rethrown, so a failed start does not leave a half-started listener for
        /// that criteria.
        /// </summary>
        public void StartListener()
        {
            try
            {
                CurrentDbDependencyCache.StartListener(GetRuntimeCriteria(), GetDependencyRuntimeCriteria());
            }
            catch (Exception ex)
            {
                Dispose();
                throw ex;
            }
        }

        /// <summary>
        /// The check runs against the cache for the current connection string, using the current
        /// runtime criteria.
        /// </summary>
        public bool DependencyServiceAlive(string serviceName)
        {
            return CurrentDbDependencyCache.DependencyServiceAlive(GetRuntimeCriteria(), serviceName);
        }

        public virtual Dictionary<string, List<string>> GetTables()
        {
            return CurrentDbDependencyCache.GetTables();
        }

        public virtual List<string> GetDatabases()
        {
            return CurrentDbDependencyCache.GetDatabases();
        }

        /// <summary>
        /// The empty string is the default criteria. Subclasses override this to make one cache
        /// serve several criteria values.
        /// </summary>
        protected virtual string GetRuntimeCriteria()
        {
            return string.Empty;
        }

        /// <summary>
        /// By default the dependency criteria equals the runtime criteria, so only one override is
        /// needed when they are the same.
        /// </summary>
        protected virtual string GetDependencyRuntimeCriteria()
        {
            return GetRuntimeCriteria();
        }

        /// <summary>
        /// The result also decides the cache key, so an override that returns different strings
        /// over time switches the provider between caches.
        /// </summary>
        protected virtual string GetConnectionString()
        {
            return GetSettings().ConnectionString;
        }     

        /// <summary>
        /// Running Dependency Async or Sync
        /// </summary>
        protected virtual bool DependencyRunAsyn { get { return true; } }

        /// <summary>
        /// The base class returns a new instance on every call. Initialize calls this hook more
        /// than once, so overrides run several times for each cache that is created.
        /// </summary>
        protected virtual NDbDependencySettings GetSettings()
        {
            return new NDbDependencySettings();
        }

        /// <summary>
        /// Null means no starting row version. Initialize copies the value into each new cache.
        /// </summary>
        protected virtual Object GetLastCheckedRowVersion()
        {
            return null;
        }

        /// <summary>
        /// Gets or creates the cache for the current connection string with a double check. The
        /// upgradeable read admits one such thread at a time next to ordinary readers. Only when
        /// the key is missing does it upgrade to the write lock, which waits for the readers to
        /// leave.
        /// </summary>
        internal INdbDependencyCache<TCacheItemType> CurrentDbDependencyCache {
            get
            {
                _lock.EnterUpgradeableReadLock();
                try
                {
                    // The connection string is read once here, so the lookup, the add and the
                    // return all use the same key.
                    int connectionStringHashCode = ConnectionStringHashCode();
                    if (!_dbDependencyCache.ContainsKey(connectionStringHashCode))
                    {
                        _lock.EnterWriteLock();
                        // Checks again under the write lock, so Initialize runs at most once per
                        // key even when calls overlap.
                        if (!_dbDependencyCache.ContainsKey(connectionStringHashCode))
                            _dbDependencyCache.Add(connectionStringHashCode, Initialize());
                    }
                    return _dbDependencyCache[connectionStringHashCode];
                }
                finally
                {
                    // The write lock is held only when a cache was just created. It must be
                    // released before the upgradeable read lock it was entered from, reverse to
                    // the order of entry.
                    if (_lock.IsWriteLockHeld)
                        _lock.ExitWriteLock();

                    _lock.ExitUpgradeableReadLock();

                }
            }
        }

        /// <summary>
        /// Chooses the engine in a fixed order. Timer or CallBack from settings comes first. Next a
        /// "port" key selects PostgreSQL, a catalog or database key selects SQL Server, and
        /// anything else selects Oracle. It then wires the events and copies the row version and
        /// settings into the new cache.
        /// </summary>
        private INdbDependencyCache<TCacheItemType> Initialize()
        {
            INdbDependencyCache<TCacheItemType> result = null;


            NDbDependencySettings settings = GetSettings();
            var connectionString = GetConnectionString();



            // This generic builder is used only to test which keys the connection string has.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder() { ConnectionString = connectionString };

            if (settings.EngineType == DependencyEngineType.Timer)
            {
                // The Timer engine is taken before the connection string is inspected, whatever
                // database it points to.
                result = new TimerCheckDependencyCache<TCacheItemType>(connectionString, GetCacheDbCommands(), GetDependencyDbCommands(), OnDemandCache);
            }
            else if (settings.EngineType == DependencyEngineType.CallBack)
            {
                // The CallBack engine gets only the dependency command type and no connection
                // string.
                result = new GenericDependencyCache<TCacheItemType>(GetDependencyDbCommands());
            }
            else if (builder.ContainsKey("port"))//postgree
            {
                // Because "port" is tested before the database keys, "Host=h;Port=5432;Database=d"
                // with the ServiceBroker engine goes to PostgreSQL, not to SQL Server.
                result = new PostgreSqlDependencyCache<TCacheItemType>(connectionString, GetCacheDbCommands(), GetDependencyDbCommands(), OnDemandCache);
            }            
            else if (builder.ContainsKey("initial catalog") || builder.ContainsKey("Initial Catalog") || builder.ContainsKey("Database") || builder.ContainsKey("database"))
            {
                var cacheItemType = GetCacheDbCommands();

                // When the cache command type names a TableSpace, the catalog is replaced by it.
                // For example, "Initial Catalog=Main" with TableSpace "Archive" connects to
                // Archive. The dictionary key is still the hash of the unmodified string.
                if (cacheItemType.Assigned() && cacheItemType.TableSpace.Assigned())
                {
                    SqlConnectionStringBuilder bld = new SqlConnectionStringBuilder(connectionString);
                    bld.InitialCatalog = cacheItemType.TableSpace;
                    connectionString = bld.ConnectionString;

                }

                result = new MsSqlDependencyCache<TCacheItemType>(connectionString, GetCacheDbCommands(), GetDependencyDbCommands(), OnDemandCache);
            }
            else
            {
                result = GetOracle(connectionString); // oracle
            }


            // These handlers re-raise each inner event with the provider as sender.
            result.OnCacheDataChangeOccured += _dbDependencyCache_OnCacheDataChangeOccured;
            result.OnCommandExecutionError += _dbDependencyCache_OnCommandExecutionError;
            result.OnDependencyStart += _cache_OnDependencyStart;
            result.OnDependencyStop += _cache_OnDependencyStop;

            result.LastRowVersion = GetLastCheckedRowVersion();
            // This is a second GetSettings call, so the cache gets a different instance from the
            // settings that chose the engine.
            result.Settings = GetSettings();

            // Only a false value is copied into the settings. When DependencyRunAsyn is true, the
            // value that GetSettings produced is kept.
            if (!DependencyRunAsyn)
                result.Settings.DependencyRunAsyn = DependencyRunAsyn;

            return result;
        }

        private void _cache_OnDependencyStop(object sender)
        {
            // The handler is read once, so a subscriber leaving on another thread cannot null it
            // between the check and the call.
            var handler = OnDependencyStop;
            if (handler.Assigned())
                handler(this);
        }

        /// <summary>
        /// Reads the handler once and raises it with the provider as sender.
        /// </summary>
        private void _cache_OnDependencyStart(object sender)
        {
            var handler = OnDependencyStart;
            if (handler.Assigned())
                handler(this);
        }

        /// <summary>
        /// Fallback for connection strings that match none of the other key checks.
        /// </summary>
        private INdbDependencyCache<TCacheItemType> GetOracle(string conStr)
        {
            return new OracleSqlDependencyCache<TCacheItemType>(conStr, GetCacheDbCommands(), GetDependencyDbCommands(), OnDemandCache);
        }

        /// <summary>
        /// Equal connection strings always give the same hash and therefore share one cache entry.
        /// </summary>
        private int ConnectionStringHashCode()
        {
            return GetConnectionString().GetHashCode();
        }

        /// <summary>
        /// Passes the notification kind and the changed items on unchanged, replacing only the
        /// sender.
        /// </summary>
        void _dbDependencyCache_OnCacheDataChangeOccured(object sender, DependencyNotificationInfo notificationInfo, NDepChangeItemPkList changeItems)
        {
            CacheDataChangeOccure eventHandle = OnCacheDataChangeOccured;
            if (eventHandle != null)
                eventHandle(this, notificationInfo, changeItems);
        }

        /// <summary>
        /// Passes the command arguments on unchanged, with the provider as sender.
        /// </summary>
        void _dbDependencyCache_OnCommandExecutionError(object sender, NDependencyCommandArgs args)
        {
            CommandExecutionError eventHandle = OnCommandExecutionError;
            if (eventHandle != null) eventHandle(this, args);
        }

        /// <summary>
        /// Cache data on demand
        /// </summary>
        protected virtual bool OnDemandCache
        {
            // False by default. NDbDependencyLazyLoadCacheProvider seals this to true. The value
            // is passed to the SQL Server, PostgreSQL, Oracle and Timer caches when they are
            // created.
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Defaults to the DbCommandType from a fresh GetSettings call. It is used both for column
        /// setup and for the TableSpace catalog swap.
        /// </summary>
        protected virtual NDepCacheItemType GetCacheDbCommands()
        {
            return GetSettings().DbCommandType;
        }

        /// <summary>
        /// Defaults to the cache command type, so the cache and the dependency watch the same
        /// commands unless this is overridden.
        /// </summary>
        protected virtual NDepCacheItemType GetDependencyDbCommands()
        {
            return GetCacheDbCommands();
        }


        /// <summary>
        /// Goes through CurrentDbDependencyCache, so it creates a cache if none exists yet. It then
        /// disposes only what belongs to the current runtime criteria, and the dictionary entry
        /// stays.
        /// </summary>
        public void Dispose()
        {
            CurrentDbDependencyCache.Dispose(GetRuntimeCriteria());
        }

        /// <summary>
        /// Holds the write lock while every cache is disposed and the dictionary is cleared. The
        /// next access builds a new cache through Initialize.
        /// </summary>
        public void DisposeAll()
        {
            _lock.EnterWriteLock();
            try
            {
                foreach (KeyValuePair<int, INdbDependencyCache<TCacheItemType>> item in _dbDependencyCache)
                    item.Value.Dispose();

                _dbDependencyCache.Clear();
            }
            finally
            {
                _lock.ExitWriteLock();
            }

        }


    }

    /// <summary>
    /// Adds enumeration over the cached items for the current runtime and dependency criteria.
    /// </summary>
    public class NDbDependencyCacheProvider<TCacheItemType> : NDbDependencyCacheProviderBase<TCacheItemType>
          where TCacheItemType : INDepCacheItem, new()
    {
        public IEnumerable<TCacheItemType> GetEnumerator() 
        { 
            return CurrentDbDependencyCache.GetEnumerator(GetRuntimeCriteria(), GetDependencyRuntimeCriteria()); 
        }
    }

    /// <summary>
    /// Provider whose caches are created with on-demand caching turned on. The sealed override
    /// stops subclasses from turning it off.
    /// </summary>
    public class NDbDependencyLazyLoadCacheProvider<TCacheItemType> : NDbDependencyCacheProviderBase<TCacheItemType>
           where TCacheItemType : INDepCacheItem, new()
    {
        protected sealed override bool OnDemandCache { get { return true; } }
    }
}
