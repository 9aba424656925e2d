/*
 * Validation marker holding a minimum and a maximum in one of three forms: doubles, ints, or
 * strings with a Type. Each constructor fills only its own pair, so the null pairs show which form
 * was used.
 */
using System;

namespace ZENMETRA.DAL.Attributes.Validation
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public class NRangeAttribute : Attribute, INValidationAttribute
	{
		public Type Type { get; private set; }
		public double? DoubleMin { get; private set; }
		public double? DoubleMax { get; private set; }
		/// <summary>
		/// The int constructor stores its bounds here as double?, widening the ints.
		/// </summary>
		public double? IntMin { get; private set; }
		public double? IntMax { get; private set; }
		public string StrMin { get; private set; }
		public string StrMax { get; private set; }
		public NRangeAttribute(double minimum, double maximum)
		{
			DoubleMin = minimum;
			DoubleMax = maximum;
		}
		public NRangeAttribute(int minimum, int maximum)
		{
			IntMin = minimum;
			IntMax = maximum;
		}
		public NRangeAttribute(Type type, string minimum, string maximum)
		{
			Type = type;
			StrMin = minimum;
			StrMax = maximum;
		}
	}
}
