using System.Reflection;
using System.Security.Cryptography;

namespace TextResources
{
	/// <summary>
	/// Stands for the code's own string table, which is hidden and does not ship with this source.
	/// GetString therefore decodes nothing and answers an empty string for every offset; the texts
	/// that depend on it (formats, separators, registry paths, queries, messages, the licence key)
	/// are empty here. The hash, cipher and assembly helpers beside it are the ones its callers use.
	/// </summary>
	internal static class StringTable
	{
		internal static string GetString(int offset)
		{
			return string.Empty;
		}

		/// <summary>
		/// MD5, the 16-byte hash that LicenseKeyData.VerifySignature expects after the DigestInfo.
		/// </summary>
		internal static byte[] ComputeHash(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
			{
				return md5.ComputeHash(data);
			}
		}

		/// <summary>
		/// AES; callers set CBC and pass a 32-byte key and a 16-byte IV.
		/// </summary>
		internal static SymmetricAlgorithm CreateAlgorithm()
		{
			return Aes.Create();
		}

		internal static string GetAssemblyLocation(Assembly assembly)
		{
			return assembly.Location;
		}
	}
}
