namespace ZENMETRA.DAL.Dependency.DTO
{
    public class NDbDependencySettingsByRestAddr : NDbDependencySettings
    {
        /// <summary>
        /// NDbDependencyCache constructor and Connect to DataBase Server by webapi
        /// </summary>
        /// <param name="resourcebaseAddr">webapi base address</param>
        public NDbDependencySettingsByRestAddr(string resourcebaseAddr)
        {
            // CallBack is not Timer, so recycling stays on. ConnectionString stays empty.
            EngineType = DependencyEngineType.CallBack;
            ResourceBaseAddress = resourcebaseAddr;
        }
    }
}
