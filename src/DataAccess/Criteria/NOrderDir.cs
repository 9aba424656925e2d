using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace ZENMETRA.DAL.DataAccess.Criteria
{
    /// <summary>
    /// Enumeration for records order direction.
    /// </summary>
    [Serializable]
    [DataContract(Name = "NOrderDir", Namespace = "http://www.vendor.example/ZENMETRA/")]
    [Description("Enumeration for order direction")]
    public enum NOrderDir
    {
        /// <summary>
        /// Ascending order
        /// </summary>
        [EnumMember]
        [Description("Ascending order")]
        Ascending = 0,
        /// <summary>
        /// Descending order
        /// </summary>
        [EnumMember]
        [Description("Descending order")]
        Descending = 1           
    }
}
