/*
 * Describes one sort key: a member name with a direction, which ToString renders as an ORDER BY
 * fragment. Equality and hashing look only at MemberName, so two orders on the same field with
 * opposite directions are equal. Revert flips the direction in place.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.DAL.DataAccess.Criteria
{
    [Serializable]
    [DataContract(Name = "NOrder", Namespace = "http://schemas.example/ZENMETRA/")]
    [Description("Class is used to specify field name order")]
    public sealed class NOrder : IEquatable<NOrder>
    {
        public NOrder()
        { }
        public NOrder(string memberName, NOrderDir sortDir)
        {
            MemberName = memberName;
            SortDir = sortDir;
        }
        [DataMember]
        [Description("Field name to sort")]
        public string MemberName { get; set; }
        [Description("Sorting direction")]
        [DataMember]
        public NOrderDir SortDir { get; set; }
        public override int GetHashCode()
        {
            return this.MemberName.Assigned() ? this.MemberName.GetHashCode() : 0;
        }
        public override bool Equals(object obj)
        {
            return obj is NOrder && this.Equals((NOrder)obj);
        }
        public bool Equals(NOrder other)
        {
            return other.Assigned() && string.Equals(MemberName, other.MemberName);
        }
        public override string ToString()
        {
            // Any direction other than Ascending prints DESC: ("Name", Descending) gives "Name
            // DESC".
            return MemberName + " " + (this.SortDir == NOrderDir.Ascending ? "ASC" : "DESC");
        }
        public NOrder Revert()
        {
            // Changes this instance and returns it, so every holder of the reference sees the new
            // direction; the hash is not affected.
            this.SortDir = this.SortDir == NOrderDir.Ascending ? NOrderDir.Descending : NOrderDir.Ascending;
            return this;
        }
    }
}
