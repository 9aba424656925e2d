namespace ZENMETRA.DAL.Dependency.DTO
{
    /// <summary>
    /// Settings for watching over a direct connection. The interval decides between the timer and
    /// service broker engines.
    /// </summary>
    public class NDbDependencySettingsByConnString : NDbDependencySettings
    {
        /// <summary>
        /// NDbDependencyCache constructor and Connect to DataBase Server
        /// </summary>
        /// <param name="connectionString">Connection string to the database engine</param>
        public NDbDependencySettingsByConnString(string connectionString)
            : this(connectionString, 0)
        { }

        /// <summary>
        /// NDbDependencyCache constructor and Connect to DataBase Server
        /// </summary>
        /// <param name="connectionString">Connection string to the database engine</param>
        /// <param name="timerInterval"> Dependency Engine timer interval Millisecond set 0 for data trigger</param>
        public NDbDependencySettingsByConnString(string connectionString, int timerInterval)
        {
            ConnectionString = connectionString;
            TimerInterval = timerInterval;
            // Any interval above 0 selects Timer, which turns object recycling off; 0 or a
            // negative value keeps ServiceBroker. For example, 5000 gives a Timer engine firing
            // every 5000 ms.
            EngineType = timerInterval > 0 ? DependencyEngineType.Timer : DependencyEngineType.ServiceBroker;
        }
    }
}
