/*
 * Validation marker that carries one fixed length for a property or field, stored exactly as
 * given.
 */
using System;

namespace ZENMETRA.DAL.Attributes.Validation
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class NFixedStringLengthAttribute : Attribute, INValidationAttribute
	{
		public int FixedLength { get; private set; }
		public NFixedStringLengthAttribute(int fixedLength)
		{
			FixedLength = fixedLength;
		}
	}
}
