using System;

namespace ZENMETRA.Common.Types.Patterns
{
    /// <summary>
    /// Gives each type one shared instance, made on the first call to Instance and safe to reach
    /// from several threads.
    /// </summary>
    /// <typeparam name="T">the type whose instance is shared</typeparam>
    public abstract class NSingleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T(), true);

        /// <summary>
        /// Returns the shared instance of T.
        /// </summary>
        public static T Instance()
        {
            return _instance.Value;
        }
    }
}
