/*
 * Attribute that marks a property or field with one visibility flag, fixed by the constructor.
 */
using System;

namespace ZENMETRA.DAL.Attributes
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class NVisibleAttribute : Attribute
	{
		public bool Visible { get; protected set; }

		public NVisibleAttribute(bool visible)
		{
			Visible = visible;
		}
	}
}
