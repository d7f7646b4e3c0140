/*
 * Checks a license blob's signature against a key that is loaded on first use from an embedded
 * assembly resource. On the first call, the resource is decrypted with a CBC-mode transform and
 * parsed into length-prefixed key parts held in the static LicenseCache, which later calls reuse.
 * The blob is then split into a signature and its content, and both go to VerifySignature with the
 * cached key. Any exception during verification gives false.
 */
using System.ComponentModel;
using System.Management;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using LicenseCrypto = TextResources.StringTable;

namespace Licensing
{
    internal partial class MachineKeyLicenseProvider : LicenseProvider
    {
		
		internal partial class LicenseDataLoader
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static bool TryLoadLicense(byte[] licenseBytes)
			{
				try
                {
					try
					{
						// The key is built only while the cache is null. Errors while loading are
						// swallowed here, so verification still runs. If parsing fails after the
						// cache object exists, it stays non-null and is not rebuilt.
						if (LicenseDataLoader.LicenseCache == null)
						{
							BinaryReader binaryReader = new BinaryReader(typeof(LicenseCrypto).Assembly.GetManifestResourceStream(LicenseCrypto.GetString(6742)));
							binaryReader.BaseStream.Position = 0L;
							byte[] array2 = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
							byte[] array = new byte[32];
							byte[] key = array;
							byte[] IV = new byte[16];
							byte[] array3 = IV;
							SymmetricAlgorithm symmetricAlgorithm = LicenseCrypto.CreateAlgorithm();
							symmetricAlgorithm.Mode = CipherMode.CBC;
							ICryptoTransform aes_dec = symmetricAlgorithm.CreateDecryptor(key, array3);
							MemoryStream memoryStream = new MemoryStream();
							CryptoStream cryptoStream = new CryptoStream(memoryStream, aes_dec, CryptoStreamMode.Write);
							cryptoStream.Write(array2, 0, array2.Length);
							// FlushFinalBlock processes the last block and its padding, so
							// memoryStream holds the full plaintext before it is read.
							cryptoStream.FlushFinalBlock();
							byte[] buffer2 = memoryStream.ToArray();
							memoryStream.Close();
							cryptoStream.Close();
							binaryReader.Close();
							LicenseDataLoader.LicenseCache = new LicenseKeyData(1024);
							int position = 0;
							// position is shared by ref, so each part is read right after the
							// previous one, in this fixed order.
							LicenseDataLoader.LicenseCache.modulus = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
							LicenseDataLoader.LicenseCache.exponent = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
							// The remaining parts are read only when more than one byte follows
							// the exponent. Otherwise only modulus and exponent are set.
							if (position < buffer2.Length - 1)
							{
								LicenseDataLoader.LicenseCache.p = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
								LicenseDataLoader.LicenseCache.q = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
								LicenseDataLoader.LicenseCache.dp = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
								LicenseDataLoader.LicenseCache.dq = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
								LicenseDataLoader.LicenseCache.inverseQ = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
								LicenseDataLoader.LicenseCache.d = new LicensePart(ReadLengthPrefixed(ref position, buffer2));
							}
						}
					}
					catch
					{
					}
					// A null blob returns false, but only after the key load has been attempted.
					if (licenseBytes == null)
					{
						return false;
					}
					MemoryStream input = new MemoryStream(licenseBytes);
					BinaryReader reader = new BinaryReader(input);
					input.Position = 0L;
					// Blob layout is a 4-byte signature length, then the signature, then the
					// content.
					int count = reader.ReadInt32();
					byte[] signature = reader.ReadBytes(count);
					// The signed content is the rest of the blob. For example, a 100-byte blob with
					// a prefix of 60 leaves 100 - 4 - 60 = 36 content bytes.
					byte[] content = reader.ReadBytes((int)(input.Length - 4L - signature.Length));
					reader.Close();
					if (MachineKeyLicenseProvider.VerifySignature(LicenseDataLoader.LicenseCache, content, signature))
					{
						return true;
					}
					return false;
				}
				catch
				{
					// A malformed blob, such as a bad length prefix, ends here as false.
					return false;
				}
			}
		}
    }
}
