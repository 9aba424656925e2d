using ZENMETRA.DAL.Dependency.DTO;

namespace ZENMETRA.DAL.Dependency.Helper
{
    /// <summary>
    /// Factory and fluent helpers for dependency settings. The ExSettings overloads modify the
    /// instance they are given and return that same instance, so calls can be chained.
    /// </summary>
    public static class NDbDependencySettingsHelper
    {
        /// <summary>
        ///     Returns new connection string based settings
        /// </summary>
        /// <param name="connectionString">Expects Connection string to the database</param>
        /// <param name="timerInterval">Expects timer interval to fetch infromation of database changes in this period</param>
        public static NDbDependencySettingsByConnString DependencySettingsByConnString(string connectionString, int timerInterval)
        {
            // timerInterval is the period in which database change information is fetched.
            return new NDbDependencySettingsByConnString(connectionString, timerInterval);
        }

        /// <summary>
        ///     Returns new rest address based settings
        /// </summary>
        /// <param name="resourcebaseAddr"></param>
        /// <returns></returns>
        public static NDbDependencySettingsByRestAddr DependencySettingsByRestAddr(string resourcebaseAddr)
        {
            return new NDbDependencySettingsByRestAddr(resourcebaseAddr);
        }

        /// <summary>
        ///     Sets output event args raise options
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="dependencyRunAsyn"> Indicates that events will be raised in async mode (in thread)</param>
        /// <param name="dbCommandType"></param>
        /// <returns></returns>
        public static NDbDependencySettingsByConnString ExSettings(this NDbDependencySettingsByConnString settings, bool dependencyRunAsyn, NDepCacheItemType dbCommandType)
        {
            // Overwrites both values on the given settings rather than copying them.
            settings.DependencyRunAsyn = dependencyRunAsyn;
            settings.DbCommandType = dbCommandType;
            return settings;
        }

        /// <summary>
        ///     Sets the resource router addresses and method types that will be used
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="dbCommandType"></param>
        /// <param name="resourceListApiAddr">The address of resource define router</param>
        /// <param name="subscribeApiAddr">The address of resource subscribe router</param>
        /// <param name="unsubscribeApiAddr">The address of resource unsubscribe router</param>
        /// <param name="subscribeMethodType">GET or POST type of resource subscribe router</param>
        /// <param name="unsubscribeMethodType">GET or POST type of resource unsubscribe router</param>
        /// <returns></returns>
        public static NDbDependencySettingsByRestAddr ExSettings(this NDbDependencySettingsByRestAddr settings, NDepCacheItemType dbCommandType, string resourceListApiAddr, string subscribeApiAddr, string unsubscribeApiAddr, RestDependencyMethodType subscribeMethodType = RestDependencyMethodType.Post,
            RestDependencyMethodType unsubscribeMethodType = RestDependencyMethodType.Post)
        {
            // Addresses are stored as given. The list address is later appended directly to the
            // base address, so one of them must carry the separating slash.
            settings.DbCommandType = dbCommandType;
            settings.ResourceListApiAddr = resourceListApiAddr;
            settings.ResourceSubscribeApiAddr = subscribeApiAddr;
            // Subscribe and unsubscribe default to POST unless stated otherwise.
            settings.ResourceSubscribeMethodType = subscribeMethodType;
            settings.ResourceUnsubscribeApiAddr = unsubscribeApiAddr;
            settings.ResourceUnsubscribeMethodType = unsubscribeMethodType;
            return settings;
        }
    }
}
