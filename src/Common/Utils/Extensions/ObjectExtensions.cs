namespace ZENMETRA.Common.Utils.Extensions
{
    /// <summary>
    /// Null checks written as calls on the value itself.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// True when the value is not null.
        /// </summary>
        public static bool Assigned(this object value)
        {
            return value != null;
        }

        /// <summary>
        /// True when the value is null.
        /// </summary>
        public static bool NotAssigned(this object value)
        {
            return !value.Assigned();
        }
    }
}
