/*
 * Validation marker naming either a standard DataAnnotations data type or a custom type name. Each
 * constructor sets only its own property, so the other keeps its default.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ZENMETRA.DAL.Attributes.Validation
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class NDataTypeAttribute : Attribute, INValidationAttribute
	{
		public DataType DataType { get; private set; }
		public string CustomDataType { get; private set; }
		public NDataTypeAttribute(DataType dataType)
		{
			DataType = dataType;
		}
		public NDataTypeAttribute(string customDataType)
		{
			CustomDataType = customDataType;
		}
	}
}
