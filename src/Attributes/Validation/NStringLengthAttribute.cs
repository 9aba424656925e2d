/*
 * Validation marker whose constructor takes a maximum length and stores it unchanged in Length.
 */
using System;

namespace ZENMETRA.DAL.Attributes.Validation
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class NStringLengthAttribute : Attribute, INValidationAttribute
	{
		public int Length { get; private set; }
		public NStringLengthAttribute(int maximumLength)
		{
			Length = maximumLength;
		}
	}
}
