using Newtonsoft.Json;

namespace ZENMETRA.Common.Utils.Serialization
{
    /// <summary>
    /// Serializers grouped by format.
    /// </summary>
    public static class NSerializer
    {
        /// <summary>
        /// Plain JSON through Newtonsoft.Json with its default settings.
        /// </summary>
        public static class JSONSimple
        {
            /// <summary>
            /// Reads an object of type T from JSON text.
            /// </summary>
            public static T Deserialize<T>(string json)
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
