using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace ZENMETRA.DAL.DataAccess.Criteria
{
    /// <summary>
    /// Enumeration for NCriteria operators.
    /// </summary>
    [Serializable]
    [Description("Operator used in NCriteria")]
    [DataContract(Name = "NCrType", Namespace = "http://www.vendor.example/ZENMETRA/")]
    public enum NCrType
    {
        /// <summary>
        /// Left operand must be smaller than the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must be smaller than the right one.")]
        IsLessThan = 0,
      /// <summary>
        /// Left operand must be smaller than or equal to the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must be smaller than or equal to the right one.")]
        IsLessThanOrEqualTo = 1,
        /// <summary>
        /// Left operand must be equal to the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must be equal to the right one.")]
        IsEqualTo = 2,
        /// <summary>
        /// Left operand must be different from the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must be different from the right one.")]
        IsNotEqualTo = 3,
        /// <summary>
        /// Left operand must be larger than or equal to the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must be larger than the right one.")]
        IsGreaterThanOrEqualTo = 4,
        /// <summary>
        /// Left operand must be larger than the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must be larger than or equal to the right one.")]
        IsGreaterThan = 5,
        /// <summary>
        /// Left operand must start with the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must start with the right one.")]
        StartsWith = 6,
         /// <summary>
        /// Left operand must end with the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must end with the right one.")]
        EndsWith = 7,
        /// <summary>
        /// Left operand must contain the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must contain the right one.")]
        Contains = 8,
        /// <summary>
        /// Left operand must be contained in the right one.
        /// </summary>
        [EnumMember]
        [Description("Left operand must be contained in the right one.")]
        IsContainedIn = 9,
        /// <summary>
        /// Left operand value will be checked against null value. Right operand is ignored.
        /// </summary>
        [EnumMember]
        [Description("Left operand value will be checked against null value. Right operand is ignored.")]
        IsNull = 100,
        /// <summary>
        /// Left operand value will be checked against null value. Right operand is ignored.
        /// </summary>
        [EnumMember]
        [Description("Left operand value will be checked against null value. Right operand is ignored.")]
        IsNotNull = 101,
        /// <summary>
        /// Left operand must contain the right one. Case insensitive matching is performed.
        /// </summary>
        [EnumMember]
        [Description("Left operand must contain the right one. Case insensitive matching is performed.")]
        IsInsensitiveLike= 102
    }
}
