namespace ZENMETRA.Common.Utils.Extensions
{
    /// <summary>
    /// Checks for strings: an empty string counts as not assigned, the same as null.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// True when the string is neither null nor empty.
        /// </summary>
        public static bool Assigned(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// True when the string is null or empty.
        /// </summary>
        public static bool NotAssigned(this string value)
        {
            return !value.Assigned();
        }
    }
}
