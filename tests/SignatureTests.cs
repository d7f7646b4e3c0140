using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using Provider = Licensing.MachineKeyLicenseProvider;

namespace Licensing.Tests
{
	public class SignatureTests
	{
		[Fact]
		public void DataCheckAcceptsOnlyTheSignatureOfTheseBytes()
		{
			using (RSACryptoServiceProvider keyPair = new RSACryptoServiceProvider(1024))
			{
				byte[] data = Encoding.UTF8.GetBytes("a licence body signed by the test's own key");
				byte[] signature = keyPair.SignData(data, new MD5CryptoServiceProvider());
				Provider.LicenseKeyData publicKey = new Provider.LicenseKeyData(1024);
				// Exporting with false copies only the public half, so verification runs without
				// the private key.
				publicKey.ImportParameters(keyPair.ExportParameters(false));

				Assert.True(Provider.VerifySignature(publicKey, data, signature));
				byte[] changed = (byte[])data.Clone();
				changed[5] ^= 1;
				Assert.False(Provider.VerifySignature(publicKey, changed, signature));
				byte[] shortened = new byte[signature.Length - 1];
				// Dropping the first byte leaves a signature one byte shorter than the 1024-bit
				// key's 128-byte output, which must be refused rather than padded.
				Array.Copy(signature, 1, shortened, 0, shortened.Length);
				Assert.False(Provider.VerifySignature(publicKey, data, shortened));
			}
		}

		[Theory]
		[InlineData(-1)]
		[InlineData(1000)]
		public void BlobWithBadLengthPrefixIsRefused(int lengthPrefix)
		{
			byte[] blob = new byte[20];
			// The first four bytes carry the length prefix; -1 is negative and 1000 exceeds the
			// 20-byte blob.
			BitConverter.GetBytes(lengthPrefix).CopyTo(blob, 0);
			Assert.False(Provider.LicenseDataLoader.TryLoadLicense(blob));
			Assert.False(new Provider.LicenseDataLoader().VerifySignature(blob));
		}
	}
}
