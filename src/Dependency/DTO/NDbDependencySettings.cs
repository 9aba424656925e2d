using System;

namespace ZENMETRA.DAL.Dependency.DTO
{
    /// <summary>
    /// DataBase dependency nesnesini kullanabilmek icin gerekli ayarlarn bulundugu
    /// DTO class'i.
    /// </summary>
    public class NDbDependencySettings
    {
        private DependencyEngineType _engineType;

        /// <summary>
        /// Dependency Engine Type with 'SqlDependencyEx.DependencyEngineType'
        /// Default:Service Broker
        /// </summary>
        public DependencyEngineType EngineType
        {
            get { return _engineType; }
            // Every assignment recomputes RecycleObjectsAfterEventFire, false only for Timer. A
            // value set on that flag earlier is overwritten by the next EngineType assignment.
            set
            {
                _engineType = value;
                //Timer engine type'da bulunuyorsa cache'e yapilan isleme duzgun execute
                // edilsin diye object'ler recycle edilmiyor
                RecycleObjectsAfterEventFire = value != DependencyEngineType.Timer;
            }
        }

        /// <summary>
        /// Connection String for DataBase depency engine
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Resource web api base address with localhost port address. 
        /// </summary>
        public string ResourceBaseAddress { get; set; }

        /// <summary>
        /// objeye ait webapi'deki listeleme apinin adi. Ornegin getbooks
        ///API sayfasi http://localhost:port/api/bookservice/getbooks
        /// </summary>
        public string ResourceListApiAddr { get; set; }

        /// <summary>
        /// cache tarafindan degisen objelerin main web api tarafndaki notification adresi
        /// http://localhost:main-port/api/cacheservice/notification
        /// </summary>
        public string ResourceSubscribeApiAddr { get; set; }

        /// <summary>
        /// cache tarafindan objelerin senkron icin main web api tarafndaki notification adresi
        /// http://localhost:main-port/api/cacheservice/notification
        /// </summary>
        public string ResourceUnsubscribeApiAddr { get; set; }

        public RestDependencyMethodType ResourceSubscribeMethodType { get; set; }

        public RestDependencyMethodType ResourceUnsubscribeMethodType { get; set; }

        /// <summary>
        /// timerEngine'in olusturdugu evenet'in periyotunu belirtir. Bu property degeri surekli degisilirse fire eden event kez
        /// cevrim sayisina kadar artarak cagrilir - Millisecond
        /// </summary>
        public int TimerInterval { get; set; }

        public bool DependencyRunAsyn { get; set; }

        /// <summary>
        /// Veri tabandaki degisikliklerin takip edilecegi tablo bilgisini tanimlar.
        /// </summary>
        public NDepCacheItemType DbCommandType { get; set; }

        /// <summary>
        /// Internal switch. The PostgreSQL and Oracle caches force it to false whenever their
        /// Settings is read.
        /// </summary>
        internal bool RecycleObjectsAfterEventFire { get; set; }

        /// <summary>
        /// NDbDependencySettings constructor
        /// </summary>
        public NDbDependencySettings()
        {
            // The EngineType assignment below sets this again; ServiceBroker keeps it true.
            RecycleObjectsAfterEventFire = true;
            DependencyRunAsyn = true;
            EngineType = DependencyEngineType.ServiceBroker;
            // 0 is the value the connection-string settings treat as no timer.
            TimerInterval = 0;

            ConnectionString = string.Empty;
            DbCommandType = null;
        }
    }
}
