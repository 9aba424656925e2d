using System;
using System.ComponentModel;
using System.Runtime.Serialization;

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
            return this.MemberName.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            return this.Equals((NOrder)obj);
        }
        public bool Equals(NOrder other)
        {
            return MemberName.Equals(other.MemberName);
        }
        public override string ToString()
        {
            return MemberName + " " + (this.SortDir == NOrderDir.Ascending ? "ASC" : "DESC");
        }
        public NOrder Revert()
        {
            this.SortDir = this.SortDir == NOrderDir.Ascending ? NOrderDir.Descending : NOrderDir.Ascending;
            return this;
        }
    }
}
