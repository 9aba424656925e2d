using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using ZENMETRA.DAL.Dependency.Base;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Types.Patterns;
using System.Threading;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.DAL.Dependency.Enums;
using System.Timers;

namespace ZENMETRA.DAL.Dependency
{
    internal class NDbDependencyCacheEngine<TCacheItemType, TDbDependencyType, TDbConnectionType> : IDisposable
        where TCacheItemType : INDepCacheItem, new()
        where TDbDependencyType : IDbDependency, new() 
        where TDbConnectionType : IDbConnection, new()
    {
        /// <summary>
        /// COMMON CACHE LOCK OBJECT
        /// </summary>
        ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private IDbConnection _serviceAvailableConnection = null;
        private IDbCommand _serviceAliveCommand = null;
        private object serviceAvailableLock = new object();

        private System.Timers.Timer tmr = new System.Timers.Timer();

        /// <summary>
        /// These are the notification kinds passed on to OnCacheDataChangeOccured.
        /// </summary>
        private DependencyNotificationInfo[] eventInfoList = new DependencyNotificationInfo[] 
        {
                DependencyNotificationInfo.Delete,
                DependencyNotificationInfo.Insert,
                DependencyNotificationInfo.Update,
                DependencyNotificationInfo.OfflineChanges,
                DependencyNotificationInfo.CriteriaError
        };

        /// <summary>
        /// CacheEngine empty olursa hangi uygulama/servis tarafından boş yükleme yapıldığı bilgisini loglayabilmek için ctor send edilen bilgiden field değeri atanır.
        /// </summary>
        public string Id
        {
            get { _cacheLock.EnterReadLock(); try { return _dbDependency.Id; } finally { _cacheLock.ExitReadLock(); } }
        }
        
        /// <summary>
        /// CacheEngine empty olursa hangi uygulama/servis tarafından boş yükleme yapıldığı bilgisini loglayabilmek için ctor send edilen bilgiden field değeri atanır.
        /// </summary>
        public string ServiceName
        {
            get { _cacheLock.EnterReadLock(); try { return _dbDependency.ServiceName; } finally { _cacheLock.ExitReadLock(); } }
        }

        /// <summary>
        /// hig-level işlemler şimdilik mevcut olduğu için şimdilik olanlar yorun olarak production yapılacak.
        /// fakat instance da kalıyor kalsın.
        /// </summary>
        public event CacheDataChangeOccure OnCacheDataChangeOccured;
        public event CommandExecutionError OnCommandExecutionError;
        public event DependencyStart OnDependencyStart;
        public event DependencyStop OnDependencyStop;
        public event EngineStart OnBeforeEngineStarted;



        /// <summary>
        /// Cache-core query executor fields
        /// </summary>
        internal string _dbCommandText;
        internal string _dependencyCommandText;
        private string _maxRvValueCommandText;
        private string _changePkColumnCommandText;
        private string _changeRowIdColumnCommandText;

        /// <summary>
        /// Cache-target db connection fields
        /// </summary>
        private string _connectionString;
        private string _sqlParameterPrefix;

        /// <summary>
        /// runtime'dan set etdiğimiz where criteria değeri
        /// </summary>
        internal string _depenRuntimeCriteria;

        /// <summary>
        /// runtime'dan set etdiğimiz where criteria değeri
        /// </summary>
        internal string _runtimeCriteria;

        /// <summary>
        /// Cache-listenet fields
        /// </summary>
        private IDbDependency _dbDependency = null;

        /// <summary>
        /// Cache list,
        /// </summary>
        private Dictionary<string, TCacheItemType> _cacheList;

        /// <summary>
        /// Cache on demand load type as per parameter controlled
        /// </summary>
        private bool _onDemandCache;

        /// <summary>
        /// Cache on RowVersion column control is max value fields
        /// </summary>
        private object _maxRvValue;

        /// <summary>
        /// OnDependency fired when data change false.
        /// </summary>
        private string _maxRvParameter;
        private string _prevMaxRvParameter;

        /// <summary>
        /// Cache item type element
        /// </summary>
        private NDepCacheItemType _cacheItemType;

        /// <summary>
        /// Cache dependency service setttings element
        /// </summary>
        private NDbDependencySettings _settings;



        /// <summary>
        ///  ctor methode, paramters
        /// </summary>
        /// <param name="connectionString">Db connection string value</param>
        /// <param name="cacheItemType">Cache item mapping informations</param>
        /// <param name="sqlParameterPrefix">provider speical query parameter prefix ":" or "@"</param>
        /// <param name="onDemandCache">bool onDemand sqlcommand executor control</param>
        /// <param name="settings">dependency service settings</param>
        internal NDbDependencyCacheEngine(string connectionString, NDepCacheItemType cacheItemType, string sqlParameterPrefix, bool onDemandCache,
            string runtimeCriteria,
            string depenRuntimeCriteria,
            NDbDependencySettings settings)
        { 
            _connectionString = connectionString;
            _onDemandCache = onDemandCache;
            _cacheItemType = cacheItemType;
            _settings = settings;
            _sqlParameterPrefix = sqlParameterPrefix;
            _depenRuntimeCriteria = depenRuntimeCriteria;
            _runtimeCriteria = runtimeCriteria;
        }


        /// <summary>
        /// Depedency monitoring beginning
        ///  Start(object lastRowVersion)
        /// </summary>
        public void Start(object lastRowVersion)
        {
            // A running engine keeps its listener: Started prevents a second start.
            if (Started)
                return;

            _dbDependency = new TDbDependencyType();
            _dbDependency.Settings = _settings;

            // This is stored before the connection test, so a retry started by the timer still
            // sees this value.
            if (lastRowVersion.Assigned()) _maxRvValue = lastRowVersion;

            // If the database is unreachable, a 15-second retry timer is started and the timer
            // later calls Start with the stored row version, so the changes made meanwhile are
            // reported as OfflineChanges.
            if (StartDbConnectionTestTimerIfNeeded())
                return;

            if (OnBeforeEngineStarted.Assigned())
                OnBeforeEngineStarted(this);           

            InitializeParameters();

            // Besides checking that the query compiles, this replaces _cacheList with a new empty
            // dictionary. For an on-demand cache it is the only place the dictionary is created,
            // because ExecuteCommand() returns early; until then Get finds nothing.
            CheckExecuteCommand();

            // When a last row version is given, the changes made while nothing was listening are
            // reported as OfflineChanges, from rows whose row version is above that value. Without
            // one, only the current maximum is stored as the baseline for later notifications.
            if (lastRowVersion != null)
                DataChangeOccureEvent(DependencyNotificationInfo.OfflineChanges, null);
            else if (_changePkColumnCommandText.Assigned())
                LoadMaxRvValue();

            StartDbListener();

            ExecuteCommand();

            // Started is set last, so a failure above leaves the engine startable again.
            Started = true;
        }


        /// <summary>
        /// Primary key colums dependent db items pull tecnique
        /// </summary>
        /// <param name="keys">modelin key değerlerini içeren param array</param>
        /// <returns>cache item type as per parametrics</returns>
        public TCacheItemType Get(params string[] keys)
        {
            // An upgradeable lock lets a cache miss move to the write lock in LoadDemandItem. Only
            // one thread can hold it at a time, so Get calls run one after another, while plain
            // readers still proceed.
            _cacheLock.EnterUpgradeableReadLock();

            try
            {
                // While the database cannot be reached, or after Dispose, nothing is cached.
                if (_cacheList.NotAssigned())
                    return default(TCacheItemType);

                if (_cacheList.ContainsKey(ToKeyValue(keys)))
                    return _cacheList[ToKeyValue(keys)];
                else
                {


                    // Without on-demand loading, a miss returns default instead of querying.
                    if (_onDemandCache)
                        return LoadDemandItem(keys);
                    else
                        return default(TCacheItemType);
                }

            }
            finally {_cacheLock.ExitUpgradeableReadLock();}
        }


        /// <summary>
        /// cache list enumaration method
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TCacheItemType> GetEnumerator()
        {
            _cacheLock.EnterReadLock();

            // A copy is returned, so enumerating it cannot meet a change made after the lock is
            // released.
            try { return _cacheList.Assigned() ? _cacheList.Select(c => c.Value).ToList() : new List<TCacheItemType>(); }
            finally { _cacheLock.ExitReadLock(); }
        }


        /// <summary>
        /// Dependency service control
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public bool DependencyServiceAlive(string serviceName)
        {
            bool locked = false;
            bool result = false;
            try
            {
                // Monitor.Enter with ref locked makes sure the lock is released only if it was
                // actually taken.
                Monitor.Enter(serviceAvailableLock, ref locked);

                // The connection and command are created once and reused across calls. Only the
                // command text is set each time.
                if (_serviceAvailableConnection.NotAssigned())
                {
                    _serviceAvailableConnection = new TDbConnectionType();
                    _serviceAvailableConnection.ConnectionString = _connectionString;
                }

                if (_serviceAliveCommand.NotAssigned())
                    _serviceAliveCommand = _serviceAvailableConnection.CreateCommand();

                _serviceAliveCommand.CommandText = _dbDependency.DependencyServiceCheckAliveCommand(serviceName);

                if (_serviceAvailableConnection.State != ConnectionState.Open)
                    _serviceAvailableConnection.Open();

                // The scalar is unboxed to int, so a scalar of any other type, such as long or
                // decimal, throws InvalidCastException.
                result = ((int)_serviceAliveCommand.ExecuteScalar()) > 0;
            }
            finally
            {
                if (locked)
                    Monitor.Exit(serviceAvailableLock);
            }

            return result;
        }


        /// <summary>
        /// Method intializing parameters required for sql statement used into cache engine
        /// method is intended to be overriden for paramter modifications
        /// 
        /// all overrides should first run base method
        /// 
        /// </summary>
        protected virtual void InitializeParameters()
        {
            if (_cacheItemType.RowVersionColumnName.Assigned())
            {
                string tableSpacePrefix = _dbDependency.GetDbTablePrefix(_cacheItemType.TableSpace);

                // With prefix ":" and column RV, these become ":p_RV" and ":p_prevRV".
                _maxRvParameter = _sqlParameterPrefix + "p_" + _cacheItemType.RowVersionColumnName;
                _prevMaxRvParameter = _sqlParameterPrefix + "p_prev" + _cacheItemType.RowVersionColumnName;

                _maxRvValueCommandText = string.Format("SELECT MAX({0}) FROM {1}{2}",
                    _cacheItemType.RowVersionColumnName, tableSpacePrefix, _cacheItemType.TableName);

                // This selects the rows changed since the previous notification, in the half-open
                // range (prev, max]. For example, prev 100 and max 105 return the rows with row
                // versions 101 to 105. The key columns are selected, or the row version column
                // when no key columns are set.
                _changePkColumnCommandText = String.Format("SELECT {0} FROM {1}{2} WHERE {3} > {4} AND {3} <= {5}",
                    string.Join(", ", _cacheItemType.KeyColumnNames.Assigned() && _cacheItemType.KeyColumnNames.Any() ? _cacheItemType.KeyColumnNames : new string[] { _cacheItemType.RowVersionColumnName }), 
                    tableSpacePrefix, _cacheItemType.TableName, _cacheItemType.RowVersionColumnName, _prevMaxRvParameter, _maxRvParameter);

                if (_depenRuntimeCriteria.Assigned())
                {
                    _changePkColumnCommandText += " AND (" + _depenRuntimeCriteria + ")";
                }
            }

            if (_cacheItemType.RowIdColumnName.Assigned())
            {
                string tableSpacePrefix = _dbDependency.GetDbTablePrefix(_cacheItemType.TableSpace);

                // The text ends with "IN ". GetChangeItemPks appends the parenthesised row id
                // list.
                _changeRowIdColumnCommandText = String.Format("SELECT {0} FROM {1}{2} WHERE {3} IN ",
                    string.Join(", ", _cacheItemType.KeyColumnNames.Assigned() && _cacheItemType.KeyColumnNames.Any() ? _cacheItemType.KeyColumnNames : new string[] { _cacheItemType.RowVersionColumnName }),
                    tableSpacePrefix, _cacheItemType.TableName, _cacheItemType.RowIdColumnName);
            }
        }
        
        /// <summary>
        /// DB listeneri başlatma gereklilikleri altyapı olarak çalıştırılır,
        /// verilen paramterelere uygun sekilde listene-changenotification oluşturma ve yükleme 
        /// sql statealla işlemlerini gerçekleştirir.
        /// </summary>
        private void StartDbListener()
        {
            if (_dbDependency == null)
                _dbDependency = new TDbDependencyType();

            _dbDependency.DataChangeOccureEvent += new DataChangeOccure(_dbDependency_DataChangeOccureEvent);
            _dbDependency.CommandExecutionErrorEvent += new CommandExecutionError(_dbDependency_CommandExecutionErrorEvent);
            _dbDependency.Settings = _settings;

            if (_settings.DependencyRunAsyn)
                _dbDependency.RunDependencyAsync(_connectionString, _dependencyCommandText);
            else
                _dbDependency.RunDependency(_connectionString, _dependencyCommandText);

            if (_dbDependency.Assigned() && OnDependencyStart.Assigned())
               OnDependencyStart(this);            
        }

        private bool Started = false;


        /// <summary>
        /// Bu method data querysinin syntax olarak düzgün çalışıp çalışmadığını kontrol etmek için çalıştırıldı where kriterlerede 1=0 veririyoruz ve execute etdiriyoruz,
        /// her dependency kurduğumuzda yapıyoruz bu işlemi.
        /// </summary>
        /// <returns></returns>
        private bool CheckExecuteCommand()
        {
            // The WHERE test is a case-sensitive substring match that includes the surrounding
            // spaces.
            string dbCommandText = _dbCommandText + (_dbCommandText.Contains(" WHERE ") ? " AND " : " WHERE ") + " (1 = 0) ";

            ExecuteCommand(dbCommandText);

            return true;
        }


        /// <summary>
        /// Db engine cache error sterfen callen
        /// </summary>
        private void ExecuteCommand()
        {
            if (_onDemandCache) /* demeand cache is scan at first time */
                return;

            ExecuteCommand(_dbCommandText);
        }

        /// <summary>
        /// Execute command cache to the db data into DbIndependend CacheItemType
        /// </summary>
        private void ExecuteCommand(string commandText)
        {
            if (_connectionString.NotAssigned() || commandText.NotAssigned())
                return;

            // The rows are read into a new dictionary, which replaces the cache under the write
            // lock once the read is complete. If the read fails, the old cache stays.
            var cacheList = new Dictionary<string, TCacheItemType>();

            TCacheItemType cacheItem;

            using (TDbConnectionType sqlConnection = new TDbConnectionType())
            {
                sqlConnection.ConnectionString = this._connectionString;

                IDbCommand sqlCommand = sqlConnection.CreateCommand();

                try
                {
                    sqlCommand.CommandText = commandText;

                    sqlConnection.Open();

                    string dictionaryKeyValue = string.Empty;

                    // CloseConnection closes the connection as soon as the reader is disposed.
                    using (IDataReader drReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection))
                    {
                        while (drReader.Read())
                        {
                            cacheItem = new TCacheItemType();
                            cacheItem.SetValues(drReader);

                            dictionaryKeyValue = ToKeyValue(drReader);

                            // Rows whose key is empty are not cached, and with no key columns
                            // configured every key is empty. A duplicate key makes Dictionary.Add
                            // throw and stops the load.
                            if (dictionaryKeyValue.Assigned())
                                cacheList.Add(dictionaryKeyValue, cacheItem);
                        }
                    }
                }
                finally
                {
                    if (sqlCommand.Assigned())
                        sqlCommand.Dispose();
                }
            }

            _cacheLock.EnterWriteLock();
            try { _cacheList = cacheList; }
            finally { _cacheLock.ExitWriteLock(); }
        }


        /// <summary>
        /// ChangePrimaryKey value list getting
        /// </summary>
        /// <param name="rowIds">rowId value list</param>
        /// <param name="changedRows">item pk values</param>
        /// <returns>chance value list</returns>
        private NDepChangeItemPkList GetChangeItemPks(object[] rowIds, DataTable changedRows)
        {
            NDepChangeItemPkList itemList = new NDepChangeItemPkList();
            NDepChangeItemPk itemPk = null;

            // When the notification already carries the changed rows, each of their columns
            // becomes a key entry. No query runs, and _maxRvValue is not reloaded.
            if (changedRows.Assigned() && changedRows.Rows.Assigned() && changedRows.Rows.Count > 0)
            {
                foreach (DataRow dr in changedRows.Rows)
                {
                    itemPk = new NDepChangeItemPk();
                    foreach (DataColumn dc in changedRows.Columns)
                        itemPk.PkColumns.Add(dc.ColumnName, dr[dc.ColumnName]);

                    itemList.Items.Add(itemPk);
                }

                return itemList;
            }

            // Null is returned only when there is neither a row-version query nor any row ids. For
            // kinds other than OfflineChanges, a null list is still passed to subscribers.
            if (_changePkColumnCommandText.NotAssigned())
                if (rowIds.NotAssigned() || rowIds.Count() == 0)
                    return null;

            // The old maximum is kept before LoadMaxRvValue overwrites it, because the pair forms
            // the lower and upper bound of the changed-row query.
            object prevMaxRvValue = _maxRvValue;

            LoadMaxRvValue();

            using (TDbConnectionType sqlConnection = new TDbConnectionType())
            {
                sqlConnection.ConnectionString = this._connectionString;

                IDbCommand sqlCommand = sqlConnection.CreateCommand();

                try
                {
                    sqlConnection.Open();

                    sqlCommand.Parameters.Clear();


                    if (rowIds.Assigned() && rowIds.Count() > 0)
                    {
                        // Row ids are sent as quoted literals with single quotes doubled, which
                        // completes the "IN " clause built in InitializeParameters.
                        sqlCommand.CommandText = _changeRowIdColumnCommandText + "(" +
                        string.Join(",", rowIds.Select(r => "'" + r.ToString().Replace("'", "''") + "'").ToArray()) + ")";

                        // The runtime criteria are wrapped in parentheses so that any OR inside
                        // them stays within the AND.
                        if (_depenRuntimeCriteria.Assigned())
                            sqlCommand.CommandText = string.Format("{0} AND ({1})", sqlCommand.CommandText, _depenRuntimeCriteria);
                    }
                    else
                    {
                        sqlCommand.CommandText = _changePkColumnCommandText;

                        IDbDataParameter sqlParameter;

                        sqlParameter = sqlCommand.CreateParameter();
                        sqlParameter.ParameterName = _maxRvParameter;
                        sqlParameter.Value = _maxRvValue;
                        sqlCommand.Parameters.Add(sqlParameter);

                        sqlParameter = sqlCommand.CreateParameter();
                        sqlParameter.ParameterName = _prevMaxRvParameter;
                        sqlParameter.Value = prevMaxRvValue;
                        sqlCommand.Parameters.Add(sqlParameter);
                    }


                    var keyList = _cacheItemType.KeyColumnNames;

                    // This falls back to the same columns the change queries select, so the reader
                    // lookups below match them.
                    if (keyList.NotAssigned() || !keyList.Any())
                        if(_cacheItemType.RowVersionColumnName.Assigned())
                            keyList = new string[] { _cacheItemType.RowVersionColumnName };

                    using (IDataReader sqlReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection))
                    {
                        while (sqlReader.Read())
                        {
                            itemPk = new NDepChangeItemPk();

                            foreach (var key in keyList)
                                itemPk.PkColumns.Add(key, sqlReader[key] == DBNull.Value ? null : sqlReader[key]);

                            itemList.Items.Add(itemPk);
                        }
                    }
                }
                finally
                {
                    if (sqlCommand.Assigned())
                        sqlCommand.Dispose();
                }
            }

            return itemList;
        }

        /// <summary>
        /// Buraya notification gelen query edilen tabloda satır bazlı rowversion max değerini alır. 
        /// </summary>
        private void LoadMaxRvValue()
        {
            if (_changePkColumnCommandText.NotAssigned())
                return;

            using (TDbConnectionType sqlConnection = new TDbConnectionType())
            {
                sqlConnection.ConnectionString = this._connectionString;

                IDbCommand sqlCommand = sqlConnection.CreateCommand();

                try
                {
                    sqlCommand.Parameters.Clear();
                    sqlCommand.CommandText = _maxRvValueCommandText;

                    sqlConnection.Open();

                    _maxRvValue = sqlCommand.ExecuteScalar();
                }
                finally
                {
                    if (sqlCommand.Assigned())
                        sqlCommand.Dispose();
                }
            }
        }

        #region DataLayer  Events

        void _dbDependency_CommandExecutionErrorEvent(object sender, NDependencyCommandArgs args)
        {
            if (OnCommandExecutionError.Assigned())
                OnCommandExecutionError(this, args);
        }

        /// <summary>
        /// db dependency olayı ateşlendikten sonra tekrar başlat olayından sonra o dependency listenerinide yıkma (query executed için)
        /// </summary>
        void _dbDependency_DataChangeOccureEvent(object sender, DependencyNotificationInfo notificationInfo, DataChangedEventArgs args)
        {
            // A notification can arrive after Dispose or RecycleObjects has cleared the
            // dependency. It is ignored.
            if (_dbDependency == null)
                return;

            _cacheLock.EnterWriteLock();

            try{
            
                // On Error, or when the settings ask for it, the dependency is disposed and
                // rebuilt. After an Error the listener is restarted only if the database is
                // reachable. Otherwise the retry timer takes over and Started becomes false, so
                // the reload below is skipped and the cache keeps its old contents.
                if (notificationInfo == DependencyNotificationInfo.Error || _settings.RecycleObjectsAfterEventFire)
                {
                    RecycleObjects();
                    
                    if (notificationInfo != DependencyNotificationInfo.Error  || !StartDbConnectionTestTimerIfNeeded())
                        StartDbListener();
                }

                // meydana gelen notification'dan sonra query yeniden çalıştırılır cacheListesine veri yüklenir.
                if (Started)
                    ExecuteCommand();
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }

            // Subscribers are notified only after the write lock is released, so their handlers
            // see the reloaded cache and can call Get. Only the kinds in eventInfoList are
            // forwarded, and Error is not among them.
            if (eventInfoList.Contains(notificationInfo))
                DataChangeOccureEvent(notificationInfo, args);
        }

        /// <summary>
        /// Main data listennet tecnique...
        /// </summary>
        private void DataChangeOccureEvent(DependencyNotificationInfo notificationInfo, DataChangedEventArgs args)
        {
            if (OnCacheDataChangeOccured == null)
                return;

            if(args.NotAssigned())
                args = new DataChangedEventArgs();

            try
            {
                NDepChangeItemPkList changedPkList = GetChangeItemPks(args.RowIds, args.ChangedRows);

                if (changedPkList.Assigned())
                {
                    // MaxRowVersion is the maximum that was just loaded, and it is the lower bound
                    // for the next notification.
                    changedPkList.MaxRowVersion = _maxRvValue;
                    changedPkList.Error = args.Error;
                }

                if (notificationInfo == DependencyNotificationInfo.OfflineChanges)
                {
                    if(changedPkList.Assigned() && changedPkList.Items.Count > 0)
                        OnCacheDataChangeOccured(this, notificationInfo, changedPkList);
                }
                else
                {
                    // Insert and Update notifications that resolve to no changed keys are dropped.
                    // Delete is always forwarded, even with an empty list.
                    if(notificationInfo == DependencyNotificationInfo.Delete || changedPkList.NotAssigned() || changedPkList.Items.Count > 0)
                        OnCacheDataChangeOccured(this, notificationInfo, changedPkList);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the change query and from subscriber handlers are logged here
                // and not rethrown.
                NTrace.Instance().Error(ex);
            }
        }

        /// <summary>
        /// db objelerini temizler ve hatanın neden kaynaklandığına göre eğer dependency oluşmamış ise db bağlantısı koparlsa kutuphane sınıfının bunu anlama 
        /// ve bağlatıyı yeniden sağlama mekanizması içerisinde bekler, 
        /// </summary>
        private void RecycleObjects()
        {
            if (_dbDependency != null)
            {
                // Removing works with a new delegate because delegates compare equal by target and
                // method.
                _dbDependency.DataChangeOccureEvent -= new DataChangeOccure(_dbDependency_DataChangeOccureEvent);
                _dbDependency.CommandExecutionErrorEvent -= new CommandExecutionError(_dbDependency_CommandExecutionErrorEvent);
                _dbDependency.Dispose();
            }

            _dbDependency = null;

            if (OnDependencyStop.Assigned()) 
                OnDependencyStop(this);
        }

        /// <summary>
        /// Cache on demand load type the only required value for runs
        /// </summary>
        /// <param name="keys">Data item unique value</param>
        /// <returns></returns>
        private TCacheItemType LoadDemandItem(params string[] keys)
        {
            TCacheItemType demandItem = default(TCacheItemType);

            using (TDbConnectionType sqlConnection = new TDbConnectionType())
            {
                sqlConnection.ConnectionString = _connectionString;

                _cacheLock.EnterWriteLock();
                try
                {

                    if (_cacheList.ContainsKey(ToKeyValue(keys)))
                        return _cacheList[ToKeyValue(keys)];

                    string dictionaryKeyValue = string.Empty;

                    using (IDbCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandText = _dbCommandText + (_dbCommandText.Contains(" WHERE ") ? " AND " : " WHERE ") + ToKeyCriteria(keys);
                        sqlConnection.Open();

                        using (IDataReader drReader = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection))
                        {
                            // Only the first row is read. When no row is found, default is
                            // returned and nothing is cached, so the next Get queries again.
                            if (drReader.Read())
                            {
                                demandItem = new TCacheItemType();
                                demandItem.SetValues(drReader);
                                dictionaryKeyValue = ToKeyValue(drReader);

                                if (dictionaryKeyValue.Assigned())
                                    _cacheList.Add(dictionaryKeyValue, demandItem);

                            }
                        }
                    }

                    return demandItem;
                }
                finally
                {
                    _cacheLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Cache listene kayıtlı yığın item'a hangi key(ler)e göre erişileceğini getiren method
        /// </summary>
        /// <param name="keys">model in array key list</param>
        /// <returns></returns>
        private string ToKeyValue(params string[] keys)
        {
            if (keys == null)
                throw new KeyNotFoundException("Keys parameters not found");

            // Key parts are joined with "-", so "10","A" becomes "10-A". Parts that themselves
            // contain "-" can produce the same key as a different split, such as "1-2","3" and
            // "1","2-3".
            return string.Join("-", keys);
        }


        /// <summary>
        /// rewrite rule to column names list todictionary key
        /// </summary>
        /// <param name="dr">db item data</param>
        /// <returns>keycolumnnames list</returns>
        private string ToKeyValue(IDataReader dr)
        {
            if (_cacheItemType.KeyColumnNames.NotAssigned() || !_cacheItemType.KeyColumnNames.Any())
                return string.Empty;

            List<string> keyOrders = new List<string>();

            foreach (string keyColumn in _cacheItemType.KeyColumnNames)
                keyOrders.Add(dr[keyColumn].ToString().Trim());

            return ToKeyValue(keyOrders.ToArray());
        }


        /// <summary>
        /// primary key array value to where criteria
        /// </summary>
        /// <param name="keys">primary key array</param>
        /// <returns></returns>
        private string ToKeyCriteria(params string[] keys)
        {
            if (keys == null)
                throw new KeyNotFoundException("Keys parameters not found");

            string criteria = string.Empty;

            // keys must hold at least one value per key column, otherwise indexing throws. Extra
            // values are ignored.
            for (int i = 0; i < _cacheItemType.KeyColumnNames.Count(); i++)
            {
                if (i > 0)
                    criteria += " AND ";

                // Single quotes are doubled inside the literal, so O'B becomes 'O''B'.
                criteria = criteria + _cacheItemType.KeyColumnNames[i] + "=" + "'" + keys[i].Replace("'", "''") + "'";
            }

            return string.Format("( {0} )", criteria);
        }

        /// <summary>
        /// Db sistemine başlangıç yaptığımız zaman eğer db ye test bazlı bağlanmız gerekiyorsa bir tane check db connection test tetikliyoruz
        /// </summary>
        /// <returns>Db test mevcut ise true, eğer değil ise false dönüyor.</returns>
        private bool StartDbConnectionTestTimerIfNeeded()
        {
            if (this.CheckDbConnection())
                return false;

            Started = false;

            // This is the retry interval, 15000 ms or 15 seconds.
            tmr.Interval = 15000;
            // Removing the handler before adding it keeps exactly one handler, however often a
            // retry is scheduled.
            tmr.Elapsed -= new ElapsedEventHandler(tmr_Elapsed);
            tmr.Elapsed += new ElapsedEventHandler(tmr_Elapsed);
            tmr.Start();

            return true;
        }

        void tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped while the check runs so ticks cannot overlap. It restarts after
            // a failed check, and after a failed Start, whose exception is logged.
            tmr.Stop();

            try
            {
                if (this.CheckDbConnection())
                {
                    this.Start(_maxRvValue);
                }
                else
                {
                    tmr.Start();
                }
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex);
                tmr.Start();
            }
        }

        /// <summary>
        /// Db bağlantısını test eden method,
        /// </summary>
        /// <returns>db bağlantısı uygun ise true,eğer değil ise false dönüyor.</returns>
        private bool CheckDbConnection()
        {
            // An empty connection string counts as reachable. Start then proceeds, and
            // ExecuteCommand returns without loading.
            if (_connectionString.NotAssigned()) return true;

            try
            {
                using (TDbConnectionType dbConnection = new TDbConnectionType())
                {
                    dbConnection.ConnectionString = _connectionString;
                    dbConnection.Open();
                    dbConnection.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error("DBDependency DatabaseConnection Test Failure :", ex);
                return false;
            }
        }

        #endregion

        public void Dispose()
        {
            // A scheduled retry must not start the disposed engine again.
            tmr.Dispose();

            _cacheLock.EnterWriteLock();

            try
            {
                if (_serviceAvailableConnection.Assigned())
                {
                    if (_serviceAvailableConnection.State == ConnectionState.Open)
                        _serviceAvailableConnection.Close();

                    _serviceAvailableConnection.Dispose();
                }

                _serviceAvailableConnection = null;

                if (_cacheList != null)
                {
                    _cacheList.Clear();
                    _cacheList = null;
                }

                if (_serviceAliveCommand != null)
                {
                    _serviceAliveCommand.Dispose();
                    _serviceAliveCommand = null;
                }
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }

            // This also raises OnDependencyStop. It runs after the write lock is released, because
            // disposing a PostgreSQL dependency waits for its listener thread, which may be waiting
            // for that lock in _dbDependency_DataChangeOccureEvent.
            RecycleObjects();
        }

    }
}
