/*
 * Builds a tree of query conditions and renders it as SQL condition text. A leaf holds a field
 * name in Left, a value in Right and a comparison in CriteriaType; a composite holds two NCriteria
 * in Left and Right, joined by Composition. The & and | operators build composites and drop a null
 * side, and ! returns a negated copy. ToString walks the tree recursively through ToGroupString
 * and ToSqlString, quoting and escaping values on the way. Equality compares all serialized
 * members, while the hash uses only some of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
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
            // Leaves start as equality checks; the composite constructor does not chain here, so a
            // composite's CriteriaType stays null.
            CriteriaType = NCrType.IsEqualTo;
        }
        public NCriteria(string memberName, object value, bool valueIsFieldName = false)
            : this()
        {
            // An NCrType passed as the value sets the comparison instead of Right, so new
            // NCriteria("A", NCrType.IsNotNull) leaves Right null.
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
        /// <summary>
        /// A field name alone builds a null check.
        /// </summary>
        public NCriteria(string memberName)
            : this()
        {
            Left = memberName;
            Right = null;
            CriteriaType = NCrType.IsNull;
        }
        /// <summary>
        /// The value first goes through the three-argument constructor, so an NCrType value briefly
        /// sets CriteriaType; crType then overrides it, and Right stays null.
        /// </summary>
        public NCriteria(string memberName, NCrType crType, object value, bool valueIsFieldName = false)
            : this(memberName, value, valueIsFieldName)
        {
            CriteriaType = crType;
        }
        /// <summary>
        /// Composite node: no CriteriaType is set, and ToString renders it from its two children.
        /// </summary>
        public NCriteria(NCriteria CrLeft, NCrComposition CrComposition, NCriteria CrRight)
        {
            Left = CrLeft;
            Right = CrRight;
            Composition = CrComposition;
        }

        #region To String
        /// <summary>
        /// A composite joins its rendered children with the composition name and wraps the result
        /// in NOT( ) when negated. For example, new NCriteria("A") &amp; new NCriteria("B") gives
        /// "( A is null  ) And ( B is null  )", with two spaces from the empty right side.
        /// </summary>
        public override string ToString()
        {
            string result = string.Empty;
            if (Left is NCriteria)
            {
                result += ToGroupString((NCriteria)Left);
            }
            if (Composition.Assigned() && Right is NCriteria)
            {
                result += " " + Composition.ToString() + " " + ToGroupString((NCriteria)Right);
            }
            // For a leaf the text built above is empty and is replaced here, and ToSqlString
            // applies the leaf's own ApplyNot.
            if (!(Left is NCriteria))
            {
                result = ToSqlString(this);
            }
            else if (ApplyNot)
            {
                result = string.Format("NOT( {0} )", result);
            }
            return result;
        }
        /// <summary>
        /// A composite inside another one is put in parentheses, so "(a Or b) And c" keeps its
        /// meaning in SQL, where And binds before Or.
        /// </summary>
        static string ToGroupString(NCriteria criteria)
        {
            return criteria.Left is NCriteria ? "( " + criteria.ToString() + " )" : criteria.ToString();
        }
        /// <summary>
        /// Maps each comparison to its SQL operator. The four pattern kinds all share like, and
        /// ToSqlString adds their wildcards. A comparison missing from this table makes the lookup
        /// throw KeyNotFoundException.
        /// </summary>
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

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal: a'b becomes
        /// a''b.
        /// </summary>
        static string EscapeSqlValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Numbers are written as they are, in the invariant culture; other values are quoted.
        /// </summary>
        static string ToSqlValue(object value)
        {
            return value.GetType().IsNumeric() ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Format("'{0}'", EscapeSqlValue(value));
        }

        static string ToSqlString(NCriteria criteria)
        {
            // A leaf whose Left is neither a string nor an NCriteria renders as empty text.
            if (!(criteria.Left is string))
            {
                return string.Empty;
            }

            string right = null;
            // Equality with a null value becomes a null check, since "= null" matches no row.
            NCrType crType = criteria.CriteriaType.Value;
            if (criteria.Right.NotAssigned() && (crType == NCrType.IsEqualTo || crType == NCrType.IsNotEqualTo))
                crType = crType == NCrType.IsEqualTo ? NCrType.IsNull : NCrType.IsNotNull;
            string operatorText = _criteriaToString[crType];
            string left = criteria.Left.ToString();
            // Null checks take no right-hand text.
            if (crType == NCrType.IsNotNull || crType == NCrType.IsNull) right = "";
            else
            {
                // With ValueIsFieldName, Right is written raw as a column name, unquoted and
                // unescaped: new NCriteria("FIELD1", "FIELD2", true) gives "( FIELD1 = FIELD2 )".
                if (criteria.ValueIsFieldName)
                {
                    right = criteria.Right.ToString();
                }
                else
                {
                    // crType can differ from CriteriaType only through the null-check rewrite,
                    // which never reaches this branch, so switching on CriteriaType is equivalent
                    // here.
                    switch (criteria.CriteriaType)
                    {
                        // Pattern kinds wrap the escaped value in % wildcards: with ab, Contains
                        // and IsInsensitiveLike give '%ab%', StartsWith gives 'ab%' and EndsWith
                        // gives '%ab'.
                        case NCrType.Contains:
                        case NCrType.IsInsensitiveLike: right = string.Format("'{0}'", "%" + EscapeSqlValue(criteria.Right) + "%");           break;
                        case NCrType.StartsWith:        right = string.Format("'{0}'", EscapeSqlValue(criteria.Right) + "%");                   break;
                        case NCrType.EndsWith:          right = string.Format("'{0}'", "%" + EscapeSqlValue(criteria.Right));                  break;
                        // A list or other collection gives the value list of the in-operator.
                        case NCrType.IsContainedIn when criteria.Right is IEnumerable && !(criteria.Right is string):
                            // Each element goes through ToSqlValue and the results are joined with
                            // ", " inside parentheses; an empty collection gives "()".
                            right = "(" + string.Join(", ", ((IEnumerable)criteria.Right).Cast<object>().Select(ToSqlValue)) + ")"; break;
                        // All remaining cases, including IsContainedIn with a string or a single
                        // value, become one literal from ToSqlValue.
                        default:                        right = ToSqlValue(criteria.Right);                                                      break;
                    }
                }
            }

            // Only leaves get their NOT prefix here; for a composite, ToString adds it.
            return string.Format("{0}( {1} {2} {3} )", (criteria.ApplyNot? "NOT" : ""), left, operatorText, right);
        }
        #endregion

        #region Operators & Equality
        /// <summary>
        /// A null operand is dropped and the other is returned as it is, not copied: null &amp; c
        /// returns c itself, and null &amp; null returns null.
        /// </summary>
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
        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the member-wise Equals decides.
        /// </summary>
        private static bool Internal_IsEqual(NCriteria nCrLeft, NCriteria nCrRight)
        {
            if (!(nCrLeft.Assigned() && nCrRight.Assigned()))
            {
                return (nCrLeft.NotAssigned() && nCrRight.NotAssigned());
            }
            return nCrLeft.Equals(nCrRight);
        }

        /// <summary>
        /// Builds a new And node that holds both operands by reference.
        /// </summary>
        public static NCriteria operator &(NCriteria nCrLeft, NCriteria nCrRight)
        {
            return DoJunction(nCrLeft, NCrComposition.And, nCrRight);
        }
        public static NCriteria operator |(NCriteria nCrLeft, NCriteria nCrRight)
        {
            return DoJunction(nCrLeft, NCrComposition.Or, nCrRight);
        }

        /// <summary>
        /// Returns a negated copy, so the operand is left as it was and a double negation cancels.
        /// </summary>
        public static NCriteria operator !(NCriteria criteria)
        {
            // MemberwiseClone is shallow, so a negated composite shares its Left and Right
            // children with the original.
            var result = (NCriteria)criteria.MemberwiseClone();
            result.ApplyNot = !criteria.ApplyNot;
            return result;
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
        /// <summary>
        /// The constructors set this only for composite nodes; it is null on leaves.
        /// </summary>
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
        /// <summary>
        /// Left and Right go through object.Equals, which calls back into this method for nested
        /// criteria. Two separately built trees with equal parts therefore compare equal.
        /// </summary>
        public bool Equals(NCriteria other)
        {
            return other.Assigned() && Composition == other.Composition && ApplyNot == other.ApplyNot && CriteriaType == other.CriteriaType &&
                ValueIsFieldName == other.ValueIsFieldName && Equals(Left, other.Left) && Equals(Right, other.Right);
        }
        public override bool Equals(object obj)
        {
            // For an object that is not an NCriteria, the base reference comparison returns false.
            if (!(obj is NCriteria))
            {
                return base.Equals(obj);
            }
            return this.Equals((NCriteria)obj);
        }

        /// <summary>
        /// CriteriaType and ValueIsFieldName are left out, so equal objects still get equal hashes,
        /// but leaves that differ only in those members collide. Because XOR is used, swapping Left
        /// and Right also gives the same hash.
        /// </summary>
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
