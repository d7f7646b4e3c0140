namespace Licensing
{
	/// <summary>
	/// Marks the protected module: its assembly is the one whose name and folder the licence
	/// check uses.
	/// </summary>
	internal interface ILLicenseModule
	{
	}
}
