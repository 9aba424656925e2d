/*
 * Attribute that carries a destination field name, a destination member type, or both. The
 * one-argument constructors chain to the two-argument one and fill the other value with empty text
 * or null.
 */
using System;

namespace ZENMETRA.DAL.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class EnumFilterDescriptorAttribute : Attribute
	{
		public string DestField { get; private set; }
		public Type DestMemberType { get; private set; }

		public EnumFilterDescriptorAttribute(string destField)
			: this(destField, null)
		{
		}
		public EnumFilterDescriptorAttribute(Type destMemberType)
			: this(string.Empty, destMemberType)
		{
		}
		public EnumFilterDescriptorAttribute(string destField, Type destMemberType)
		{
			DestField = destField;
			DestMemberType = destMemberType;
		}
	}
}
