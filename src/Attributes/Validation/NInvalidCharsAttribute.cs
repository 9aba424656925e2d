/*
 * Parameterless validation marker for properties or fields, carrying no data beyond its presence.
 */
using System;

namespace ZENMETRA.DAL.Attributes.Validation
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class NInvalidCharsAttribute : Attribute, INValidationAttribute
	{
		public NInvalidCharsAttribute()
		{
		}
	}
}
