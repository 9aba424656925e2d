/*
 * Caches rows of one table per runtime criteria string and keeps them current through database
 * change notifications. Each criteria string, keyed by its hash code, gets its own
 * NDbDependencyCacheEngine, which InitializeIfNeeded creates on first use. Every entry point that
 * can create an engine goes through InitializeIfNeeded, inside the shared reader-writer lock.
 * While an engine starts, item_OnBeforeEngineStarted starts the provider listener, calls
 * SetColumns and writes the cache and dependency SQL into the engine. Engine events are raised
 * again with this cache as sender. Subclasses supply the provider-specific SQL and
 * connection-string parts through the abstract members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Enums;
using ZENMETRA.DAL.Dependency.Helper;
using System.Data.Common;

namespace ZENMETRA.DAL.Dependency
{
    internal abstract class NDbDependencyCacheBase<TCacheItemType, TDbConnectionType, TDbDependencyType, TDbConnectionStringBuilder> : INdbDependencyCache<TCacheItemType>, IDisposable
        where TCacheItemType : DTO.INDepCacheItem, new()
        where TDbConnectionType : IDbConnection, new()
        where TDbDependencyType : IDbDependency, new()
        where TDbConnectionStringBuilder : DbConnectionStringBuilder, new()
    {
        /// <summary>
        /// Table and columns whose rows are cached; GetCommandText reads them after SetColumns has
        /// run.
        /// </summary>
        protected NDepCacheItemType _cacheItemType;
        /// <summary>
        /// Table and columns of the dependency command, used only by GetDependencyCommandText.
        /// </summary>
        protected NDepCacheItemType _dependencyItemType;
        protected string _connectionString;
        /// <summary>
        /// Parsed from the connection string in the constructor and read by DatabaseName and
        /// ServerAddress.
        /// </summary>
        protected TDbConnectionStringBuilder _connectionStringBuilder = new TDbConnectionStringBuilder();

        protected abstract string GetSqlParameterPrefix();
        protected abstract void SetColumns();

        protected abstract string GetTablesCommand();
        protected abstract string GetDatabasesCommand();
        protected abstract string GetDatabaseName(TDbConnectionStringBuilder builder);
        protected abstract string GetServerAddress(TDbConnectionStringBuilder builder);

        private bool _onDemandCache;
        /// <summary>
        /// Engines keyed by runtimeCriteria.GetHashCode(). The dictionary is null until the first
        /// InitializeIfNeeded call and becomes null again after Dispose().
        /// </summary>
        private Dictionary<Int32, NDbDependencyCacheEngine<TCacheItemType, TDbDependencyType, TDbConnectionType>> _engineList;

        /// <summary>
        /// Memory barier like lock 
        /// </summary>
        private ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);


        public event CacheDataChangeOccure OnCacheDataChangeOccured;
        public event CommandExecutionError OnCommandExecutionError;
        public event DependencyStart OnDependencyStart;
        public event DependencyStop OnDependencyStop;

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool DependencyRunAsync { get { return _isDependencyRunAsync; } set { _isDependencyRunAsync = value; } }
        private bool _isDependencyRunAsync = true;


        /// <summary>
        /// Read only when an engine is created and passed to its Start; changing it later does not
        /// touch engines that are already running.
        /// </summary>
        public object LastRowVersion { get; set; }

        /// <summary>
        /// Handed to each engine's constructor when the engine is created.
        /// </summary>
        public virtual NDbDependencySettings Settings { get; set; }

        public NDbDependencyCacheBase(string connectionString, NDepCacheItemType cacheItemType, NDepCacheItemType dependencyItemType, bool onDemandCache)
        {
            _connectionString = connectionString;
            // Setting ConnectionString parses the string here, so a malformed string fails at
            // construction and not at the first query.
            _connectionStringBuilder.ConnectionString = connectionString;

            _cacheItemType = cacheItemType;
            _dependencyItemType = dependencyItemType;
            _onDemandCache = onDemandCache;
        }

        /// <summary>
        /// Creates the engine for runtimeCriteria if needed and then looks up the item by keys
        /// under the read lock.
        /// </summary>
        public TCacheItemType Get(string runtimeCriteria, string depenRuntimeCriteria, params string[] keys)
        {
            InitializeIfNeeded(runtimeCriteria, depenRuntimeCriteria);

            _cacheLock.EnterReadLock();
            try
            {
                return _engineList[runtimeCriteria.GetHashCode()].Get(keys);
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The read lock is held only while the sequence is fetched, not while the caller
        /// enumerates it.
        /// </summary>
        public IEnumerable<TCacheItemType> GetEnumerator(string runtimeCriteria, string depenRuntimeCriteria)
        {
            InitializeIfNeeded(runtimeCriteria, depenRuntimeCriteria);

            _cacheLock.EnterReadLock();
            try
            {
                return _engineList[runtimeCriteria.GetHashCode()].GetEnumerator();
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Only creates and starts the engine for the criteria; nothing is read.
        /// </summary>
        public void StartListener(string runtimeCriteria, string depenRuntimeCriteria)
        {
            InitializeIfNeeded(runtimeCriteria, depenRuntimeCriteria);
        }

        /// <summary>
        /// Unlike Get, this does not create an engine. Get, GetEnumerator or StartListener must
        /// already have run for the same criteria, or the lookup throws.
        /// </summary>
        public string GetId(string runtimeCriteria)
        {
            _cacheLock.EnterReadLock();
            try
            {
                return _engineList[runtimeCriteria.GetHashCode()].Id;
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Same precondition as GetId: the engine for the criteria must already exist.
        /// </summary>
        public virtual string GetServiceName(string runtimeCriteria)
        {
            _cacheLock.EnterReadLock();
            try
            {
                return _engineList[runtimeCriteria.GetHashCode()].ServiceName;
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Same precondition as GetId; the engine runs the check for the given service name.
        /// </summary>
        public virtual bool DependencyServiceAlive(string runtimeCriteria, string serviceName)
        {
            _cacheLock.EnterReadLock();
            try
            {
                return _engineList[runtimeCriteria.GetHashCode()].DependencyServiceAlive(serviceName);
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Recomputed from the parsed builder on every read.
        /// </summary>
        public virtual string DatabaseName { get { return GetDatabaseName(_connectionStringBuilder); } }
        public virtual string ServerAddress { get { return GetServerAddress(_connectionStringBuilder); } }

        /// <summary>
        /// Expects tablename and columnname columns and groups the column names by table in the
        /// order they are read. For example, rows (A,x), (A,y), (B,z) give {A:[x,y], B:[z]}, and no
        /// rows give an empty dictionary.
        /// </summary>
        public virtual Dictionary<string, List<string>> GetTables()
        {
            try
            {
                var dict = new Dictionary<string, List<string>>();

                ExecuteReader(GetTablesCommand(), (dr) =>
                {

                    while (dr.Read())
                    {
                        var tableName = (string)dr["tablename"];

                        if (!dict.ContainsKey(tableName))
                            dict.Add(tableName, new List<string>());

                        dict[tableName].Add((string)dr["columnname"]);
                    }
                });

                return dict;
            }
            catch (Exception ex)
            {
                NSingleton<NTrace>.Instance().Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Collects the name column of every row that GetDatabasesCommand returns.
        /// </summary>
        public virtual List<string> GetDatabases()
        {
            try
            {
                var databases = new List<string>();

                ExecuteReader(GetDatabasesCommand(), (dr) =>
                {
                    while (dr.Read())
                    {
                        databases.Add((string)dr["name"]);
                    }
                });

                return databases;
            }
            catch (Exception ex)
            {
                NSingleton<NTrace>.Instance().Error(ex);
                throw;
            }
        }

        /// <summary>
        /// For example, Columns [Id, Name] and TableName Users give "SELECT Id, Name FROM Users".
        /// </summary>
        protected virtual string GetCommandText()
        {
            return string.Format("SELECT {0} FROM {1}", string.Join(", ", _cacheItemType.Columns), _cacheItemType.TableName);
        }

        protected virtual string GetDependencyCommandText()
        {
            return string.Format("SELECT {0} FROM {1}", string.Join(", ", _dependencyItemType.Columns), _dependencyItemType.TableName);
        }

        /// <summary>
        /// Hook that returns the criteria unchanged; a subclass can rewrite it before it is used as
        /// a WHERE clause.
        /// </summary>
        protected virtual string GetRuntimeCriteria(string criteria)
        {
            return criteria;
        }

        protected virtual string GetDependencyRuntimeCriteria(string criteria)
        {
            return criteria;
        }



        /// <summary>
        /// Runs inside the caller's upgradeable read lock, which can be upgraded to this write
        /// lock.
        /// </summary>
        private void Start()
        {
            _cacheLock.EnterWriteLock();
            try
            {
                // InitializeIfNeeded calls this only while the list is null, under its upgradeable
                // lock, which one thread holds at a time.
                _engineList = new Dictionary<int, NDbDependencyCacheEngine<TCacheItemType, TDbDependencyType, TDbConnectionType>>();
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Does nothing when the list is null or the key is missing. Because the engine is removed
        /// after disposal, the next InitializeIfNeeded for the same criteria builds a new one.
        /// </summary>
        private void DisposeEngine(Int32 hashCode)
        {
            _cacheLock.EnterWriteLock();
            try
            {
                if (_engineList.Assigned() && _engineList.ContainsKey(hashCode))
                {
                    _engineList[hashCode].Dispose();
                    _engineList.Remove(hashCode);
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns once an engine exists for runtimeCriteria. The engine is added to the list and
        /// started while the write lock is still held, so other threads see it only after Start
        /// returns.
        /// </summary>
        private void InitializeIfNeeded(string runtimeCriteria, string depenRuntimeCriteria)
        {
            // The upgradeable lock lets the list be read while no engine is being added, and be
            // upgraded to the write lock to add one.
            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                if (_engineList == null)
                    Start();

                var hashCode = runtimeCriteria.GetHashCode();

                if (!_engineList.ContainsKey(hashCode))
                {
                    _cacheLock.EnterWriteLock();
                    try
                    {
                        // The engine receives the cached table but not _dependencyItemType; the
                        // dependency SQL reaches it later through item_OnBeforeEngineStarted.
                        var engine = new NDbDependencyCacheEngine<TCacheItemType, TDbDependencyType, TDbConnectionType>(_connectionString, _cacheItemType, GetSqlParameterPrefix(), _onDemandCache, runtimeCriteria, depenRuntimeCriteria, Settings);
                        // All handlers are attached before Start, so events raised while the
                        // engine starts reach this cache.
                        engine.OnCacheDataChangeOccured += item_OnCacheDataChangeOccured;
                        engine.OnCommandExecutionError += item_OnCommandExecutionError;
                        engine.OnBeforeEngineStarted += item_OnBeforeEngineStarted;
                        engine.OnDependencyStart += item_OnDependencyStart;
                        engine.OnDependencyStop += item_OnDependencyStop;

                        _engineList.Add(hashCode, engine);

                        engine.Start(LastRowVersion);
                    }
                    finally
                    {
                        _cacheLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Engine events are raised again with this cache as sender, not the engine.
        /// </summary>
        void item_OnDependencyStop(object sender)
        {
            if (OnDependencyStop != null)
                OnDependencyStop(this);
        }

        void item_OnDependencyStart(object sender)
        {
            if (OnDependencyStart != null)
                OnDependencyStart(this);
        }

        /// <summary>
        /// Called with the engine that is starting. It starts the provider listener through the
        /// shared helper, then calls SetColumns before GetCommandText reads the columns. It wraps
        /// each criteria in parentheses, so "Status = 1" gives "SELECT Id, Name FROM Users WHERE
        /// (Status = 1)". Empty criteria leave the SQL without a WHERE clause.
        /// </summary>
        void item_OnBeforeEngineStarted(object sender)
        {
            NSingleton<StartStopDependencyHelper<TDbDependencyType, TDbConnectionStringBuilder>>.Instance().Start(_connectionString);

            SetColumns();

            var engine = (NDbDependencyCacheEngine<TCacheItemType, TDbDependencyType, TDbConnectionType>)sender;
            var commandText = GetCommandText();

            if (!string.IsNullOrEmpty(GetRuntimeCriteria(engine._runtimeCriteria)))
                commandText += " WHERE (" + GetRuntimeCriteria(engine._runtimeCriteria) + ")";

            var dependencyCommandText = GetDependencyCommandText();
            if (!string.IsNullOrEmpty(GetDependencyRuntimeCriteria(engine._depenRuntimeCriteria)))
                dependencyCommandText += " WHERE (" + GetDependencyRuntimeCriteria(engine._depenRuntimeCriteria) + ")";

            // The built SQL is written straight into the engine's fields, so the engine must read
            // them only after this handler returns.
            engine._dbCommandText = commandText;
            engine._dependencyCommandText = dependencyCommandText;
        }


        void item_OnCommandExecutionError(object sender, NDependencyCommandArgs args)
        {
            if (OnCommandExecutionError.Assigned())
            {
                OnCommandExecutionError(this, args);
            }
        }

        void item_OnCacheDataChangeOccured(object sender, DependencyNotificationInfo notificationInfo, NDepChangeItemPkList changeItems)
        {
            if (OnCacheDataChangeOccured != null)
            {
                OnCacheDataChangeOccured(this, notificationInfo, changeItems);
            }
        }

        /// <summary>
        /// Opens a new connection for each call and hands the open reader to executionMethod. The
        /// callback must read everything before it returns, because the reader and connection are
        /// disposed right after. Failures are logged and rethrown.
        /// </summary>
        private void ExecuteReader(string commandtext, ExecuteDataReader executionMethod)
        {
            try
            {
                using (var con = new TDbConnectionType())
                {
                    con.ConnectionString = _connectionString;
                    using (IDbCommand cmd = con.CreateCommand())
                    {

                        cmd.CommandText = commandtext;

                        con.Open();
                        using (IDataReader dr = cmd.ExecuteReader())
                        {
                            executionMethod(dr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NSingleton<NTrace>.Instance().Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Dispose cache
        /// </summary>
        public void Dispose(string runtimeCriteria)
        {
            // Disposes only the engine for this criteria; the provider listener keeps running.
            DisposeEngine(runtimeCriteria.GetHashCode());
        }

        /// <summary>
        /// Dispose cache
        /// </summary>
        public void Dispose()
        {
            // Disposes and clears every engine, sets the list to null so a later call builds a new
            // one, and then stops the listener for the connection string.
            if (_engineList != null)
            {
                foreach (var item in _engineList)
                {
                    item.Value.Dispose();
                }
                _engineList.Clear();
            }
            _engineList = null;

            NSingleton<StartStopDependencyHelper<TDbDependencyType, TDbConnectionStringBuilder>>.Instance().Stop(_connectionString);
        }

        /// <summary>
        /// Callback that consumes a reader while ExecuteReader keeps its connection open.
        /// </summary>
        private delegate void ExecuteDataReader(IDataReader dr);
    }
}
