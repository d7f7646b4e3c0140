namespace LicenseRecords
{
	/// <summary>
	/// The type LicenseInfo(byte[]) names as licensed when it reads handed-in licence bytes.
	/// </summary>
	internal class LicenseRecord
	{
	}
}
