/*
 * Converts enum members to and from the values stored in the database. A member's
 * NDBValueAttribute gives its stored value, and its integer value is used when the attribute is
 * missing. Lookups by reflection are cached in one shared dictionary keyed by a hash of the type
 * name and the value. The two directions use different separators ("_" and ".") so that their keys
 * stay apart. StringToEnum and ValueToString work without the cache.
 */
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.DAL.Attributes;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;


namespace ZENMETRA.DAL.Extensions
{
    public static class DBEnumExtensions
    {
        /// <summary>
        /// Process-wide and thread-safe. It holds stored values for GetDbValueFromEnum and enum
        /// members for GetEnumFromDbValue.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Object> EnumValues = new ConcurrentDictionary<int, object>();

        /// <summary>
        /// Returns the attribute value as text, or the integer as text when there is no attribute.
        /// A number with no member, such as 42, formats as "42", so GetField finds nothing and the
        /// result is an empty string.
        /// </summary>
        public static string ValueToString(this Enum @enum)
        {

            Type type = @enum.GetType();
            FieldInfo fi = type.GetField(@enum.ToString());
            if (fi.Assigned())
            {
                NDBValueAttribute[] attributes = fi.GetCustomAttributes(typeof(NDBValueAttribute), false) as NDBValueAttribute[];
                if (attributes != null && attributes.Length > 0)
                    return attributes[0].Value.ToString();
                else
                    return Convert.ToInt32(@enum).ToString();
            }
            else
                return string.Empty;
        }


        /// <summary>
        /// Lets a single character, for example a one-letter code, be matched through the string
        /// overload.
        /// </summary>
        public static T StringToEnum<T>(this char value)
        {
            return StringToEnum<T>(value.ToString());
        }

        /// <summary>
        /// Scans the public fields and returns the first member whose attribute value matches the
        /// text with invariant, case-insensitive comparison. For example "a" matches an attribute
        /// value "A". A non-enum T or text with no match gives default(T), which is the zero value
        /// even when no member has it.
        /// </summary>
        public static T StringToEnum<T>(this string value)
        {
            if (!typeof(T).IsEnum)
                return default(T);

            NDBValueAttribute att;
            foreach (var item in typeof(T).GetFields())
            {
                // The enum's instance field value__ is also returned by GetFields, but it has no
                // attribute and is skipped.
                att = (NDBValueAttribute)(from attribute in item.GetCustomAttributes(typeof(NDBValueAttribute), false)
                                         select attribute).FirstOrDefault();
                if (att.Assigned())
                {
                    if (string.Equals(att.Value.ToString(), value, StringComparison.InvariantCultureIgnoreCase))
                        return (T)Enum.Parse(typeof(T), item.Name);
                }
            }

            return default(T);
        }

        /// <summary>
        /// Convert.ToInt32 throws OverflowException for values of a long-based enum that lie
        /// outside the int range.
        /// </summary>
        public static int ToInt(this Enum enumValue)
        {
            return Convert.ToInt32(enumValue);
        }


        /// <summary>
        /// Returns the stored value for a member, first from the cache. The key is the type's full
        /// name, "_" and the integer, so both aliases of one number share an entry.
        /// </summary>
        public static object GetDbValueFromEnum(Enum @enum)
        {
            var type = @enum.GetType();

            int key = (type.FullName + "_" + @enum.ToInt()).GetHashCode();
            object result = null;

            EnumValues.TryGetValue(key, out result);
            if (result != null)
                return result;

            FieldInfo info = type.GetField(@enum.ToString());
            // A missing field is only logged, and execution continues. The fallback below then
            // returns the integer.
            if (info == null)
                NTrace.Instance().Fatal("Null Field info : " + @enum.ToString());
            // SingleOrDefault throws when a field carries more than one NDBValueAttribute.
            var attribute = info.Assigned() ? info.GetCustomAttributes(typeof(NDBValueAttribute), false).SingleOrDefault() : null;
            // Without the attribute, or without a member of this value, the stored value is the
            // integer.
            var dbValue = attribute != null ? ((NDBValueAttribute)attribute).Value : Convert.ToInt32(@enum);

            EnumValues[key] = dbValue;
            return dbValue;
        }

        /// <summary>
        /// The result is returned as object, not T, so callers must cast it.
        /// </summary>
        public static object GetEnumFromDbValue<T>(object value)
        {
            var type = typeof(T);

            return GetEnumFromDbValue(type, value);
        }

        /// <summary>
        /// Finds the member whose attribute value, as text, equals the text of value. The
        /// comparison is exact and case-sensitive, unlike StringToEnum, and members without the
        /// attribute never match. value must not be null, because its ToString builds the key.
        /// </summary>
        public static object GetEnumFromDbValue(Type type, object value)
        {
            int key = (type.FullName + "." + value.ToString()).GetHashCode();
            object result = null;
            EnumValues.TryGetValue(key, out result);
            if (result != null)
                return result;

            var foundItem = (from enumItem in Enum.GetValues(type).Cast<Enum>()
                             let att = type.GetField(enumItem.ToString()).GetCustomAttributes(typeof(NDBValueAttribute), false).SingleOrDefault()
                             where att != null && value.ToString().Equals(((NDBValueAttribute)att).Value.ToString())
                             select enumItem).FirstOrDefault();

            // No match gives null. The null is stored too, but a null result counts as a miss
            // above, so an unmatched value is searched again on every call.
            EnumValues[key] = foundItem;

            return foundItem;
        }

    }
}
