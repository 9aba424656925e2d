namespace ZENMETRA.DAL.Attributes.Validation
{
	/// <summary>
	/// Marks an attribute as a validation rule for the property or field it is placed on.
	/// </summary>
	public interface INValidationAttribute
	{
	}
}
