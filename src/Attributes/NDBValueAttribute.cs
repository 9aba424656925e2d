/*
 * Attribute that holds one arbitrary value on a field, read back through Value.
 */
using System;

namespace ZENMETRA.DAL.Attributes
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	public class NDBValueAttribute : Attribute
	{
		public object Value { get; protected set; }
		public NDBValueAttribute(object value)
		{
			Value = value;
		}
	}
}
