/*
 * Parameterless validation marker for a property or field; its presence is all it carries.
 */
using System;

namespace ZENMETRA.DAL.Attributes.Validation
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class NNonNegativeValueAttribute : Attribute, INValidationAttribute
	{
		public NNonNegativeValueAttribute()
		{
		}
	}
}
