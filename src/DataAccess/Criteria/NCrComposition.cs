using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace ZENMETRA.DAL.DataAccess.Criteria
{
    /// <summary>
    /// Enumeration for kind of composition to use with NCriteriaComposite.
    /// </summary>
    [Serializable]
    [Description("Composition used to compose multiple Criteria objects via And/Or")]
    [DataContract(Name = "NCrComposition", Namespace = "http://www.vendor.example/ZENMETRA/")]
    public enum NCrComposition
    {
        /// <summary>
        /// And operator
        /// </summary>
        [EnumMember]
        [Description("And operator")]
        And = 0,
        /// <summary>
        /// Or operator
        /// </summary>
        [EnumMember]
        [Description("Or operator")]
        Or = 1
    }
}
