using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.DAL.DataAccess.Criteria
{
    [Serializable]
    [DataContract(Name = "NCriteria", Namespace = "http://schemas.example/ZENMETRA/")]
    [Description("Criteria object used to specify criteria for query access instead of using hardcoded string input")]
    public sealed class NCriteria : IEquatable<NCriteria>
    {
        internal NCriteria()
        {
            CriteriaType = NCrType.IsEqualTo;
        }
        public NCriteria(string memberName, object value, bool valueIsFieldName = false)
            : this()
        {
            if (value.Assigned() && value is NCrType)
            {
                CriteriaType = (NCrType)value;
            }
            else
            {
                Right = value;
            }

            Left = memberName;

            ValueIsFieldName = valueIsFieldName;
        }
        public NCriteria(string memberName)
            : this()
        {
            Left = memberName;
            Right = null;
            CriteriaType = NCrType.IsNull;
        }
        public NCriteria(string memberName, NCrType crType, object value, bool valueIsFieldName = false)
            : this(memberName, value, valueIsFieldName)
        {
            CriteriaType = crType;
        }
        public NCriteria(NCriteria CrLeft, NCrComposition CrComposition, NCriteria CrRight)
        {
            Left = CrLeft;
            Right = CrRight;
            Composition = CrComposition;
        }

        #region To String
        public override string ToString()
        {
            string result = string.Empty;
            if (Left is NCriteria)
            {
                result += ((NCriteria)Left).ToString();
            }
            if (Composition.Assigned() && Right is NCriteria)
            {
                result += " " + Composition.ToString() + " " + ((NCriteria)Right).ToString();
            }
            if (!(Left is NCriteria))
            {
                result = ToSqlString(this);
            }
            return result;
        }
        static readonly Dictionary<NCrType, string> _criteriaToString = new Dictionary<NCrType, string>()
        {
            {NCrType.Contains, "like"},
            {NCrType.EndsWith, "like"},
            {NCrType.IsContainedIn, "in"},
            {NCrType.IsEqualTo, "="},
            {NCrType.IsGreaterThan, ">"},
            {NCrType.IsGreaterThanOrEqualTo, ">="},
            {NCrType.IsInsensitiveLike, "like"},
            {NCrType.IsLessThan, "<"},
            {NCrType.IsLessThanOrEqualTo, "<="},
            {NCrType.IsNotEqualTo, "<>"},
            {NCrType.IsNotNull, "is not null"},
            {NCrType.IsNull, "is null"},
            {NCrType.StartsWith, "like"},
        };

        static string EscapeSqlValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        static string ToSqlString(NCriteria criteria)
        {
            if (!(criteria.Left is string))
            {
                return string.Empty;
            }

            string right = null;
            string restr = _criteriaToString[criteria.CriteriaType.Value];
            string left = criteria.Left.ToString();
            if (criteria.CriteriaType == NCrType.IsNotNull || criteria.CriteriaType == NCrType.IsNull) right = "";
            else
            {
                if (criteria.ValueIsFieldName)
                {
                    right = criteria.Right.ToString();
                }
                else
                {
                    switch (criteria.CriteriaType)
                    {
                        case NCrType.Contains:
                        case NCrType.IsInsensitiveLike: right = string.Format("'{0}'", "%" + EscapeSqlValue(criteria.Right) + "%");           break;
                        case NCrType.StartsWith:        right = string.Format("'{0}'", EscapeSqlValue(criteria.Right) + "%");                   break;
                        case NCrType.EndsWith:          right = string.Format("'{0}'", "%" + EscapeSqlValue(criteria.Right));                  break;
                        default:                        right = (criteria.Right.GetType().IsNumeric()) ? 
                                    Convert.ToString(criteria.Right) : 
                                    string.Format("'{0}'", EscapeSqlValue(criteria.Right));                                   break;
                    }
                }
            }

            return string.Format("{0}( {1} {2} {3} )", (criteria.ApplyNot? "NOT" : ""), left, restr, right);
        }
        #endregion

        #region Operators & Equality
        private static NCriteria DoJunction(NCriteria nCrLeft, NCrComposition CrComposition, NCriteria nCrRight)
        {
            if (!(nCrLeft.Assigned() && nCrRight.Assigned()))
            {
                if (!nCrLeft.Assigned())
                {
                    return nCrRight;
                }
                return nCrLeft;
            }
            return new NCriteria(nCrLeft, CrComposition, nCrRight);
        }
        private static bool Internal_IsEqual(NCriteria nCrLeft, NCriteria nCrRight)
        {
            if (!(nCrLeft.Assigned() && nCrRight.Assigned()))
            {
                return (nCrLeft.NotAssigned() && nCrRight.NotAssigned());
            }
            return nCrLeft.Equals(nCrRight);
        }

        public static NCriteria operator &(NCriteria nCrLeft, NCriteria nCrRight)
        {
            return DoJunction(nCrLeft, NCrComposition.And, nCrRight);
        }
        public static NCriteria operator |(NCriteria nCrLeft, NCriteria nCrRight)
        {
            return DoJunction(nCrLeft, NCrComposition.Or, nCrRight);
        }

        public static NCriteria operator !(NCriteria criteria)
        {
            criteria.ApplyNot = true;
            return criteria;
        }

        public static bool operator ==(NCriteria nCrLeft, NCriteria nCrRight)
        {
            return Internal_IsEqual(nCrLeft, nCrRight);
        }
        public static bool operator !=(NCriteria nCrLeft, NCriteria nCrRight)
        {
            return !Internal_IsEqual(nCrLeft, nCrRight);
        }
        #endregion

        #region IEquatable & Member
        [DataMember]
        [Description("Composition operator used for the conjuntion of NCriteria instances as left and right values")]
        public NCrComposition? Composition { get; set; }
        [Description("Applies not operator to LEFT-RIGHT combination in front")]
        [DataMember]
        public bool ApplyNot { get; set; }
        [DataMember]
        [Description("NCriteria instance or direct field name as string is allowed for possible values")]
        public object Left { get; set; }
        [DataMember]
        [Description("Any value including NCriteria instance is allowed for possible values")]
        public object Right { get; set; }
        [Description("Criteria type used to compare left and right side values.")]
        [DataMember]
        public NCrType? CriteriaType { get; set; }
        [Description("Must be set to true if right object value is direct field access. Ex: FIELD1 equals FIELD2")]
        [DataMember]
        public bool ValueIsFieldName { get; set; }

        #region Equality
        public bool Equals(NCriteria other)
        {
            return Composition == other.Composition && ApplyNot == other.ApplyNot && Equals(Left, other.Left) && Equals(Right, other.Right);
        }
        public override bool Equals(object obj)
        {
            if (!(obj is NCriteria))
            {
                return base.Equals(obj);
            }
            return this.Equals((NCriteria)obj);
        }

        public override int GetHashCode()
        {
            int hash = Composition.GetHashCode() ^ ApplyNot.GetHashCode();
            if (Left != null) hash ^= Left.GetHashCode();
            if (Right != null) hash ^= Right.GetHashCode();
            return hash;
        }
        #endregion
        #endregion
    }
}
