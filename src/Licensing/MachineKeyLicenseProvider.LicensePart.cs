using System;
using System.ComponentModel;
using System.Numerics;
using System.Security.Cryptography;
using System.Xml;

namespace Licensing
{
	internal partial class MachineKeyLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// A non-negative big integer for the RSA arithmetic of LicenseKeyData, held in a
		/// System.Numerics.BigInteger.
		/// </summary>
		internal partial class LicensePart
		{
			private readonly BigInteger value;

			private LicensePart(BigInteger value)
			{
				this.value = value;
			}

			/// <summary>
			/// Reads unsigned big-endian bytes, the order of RSAParameters and of the XML key.
			/// </summary>
			public LicensePart(byte[] bigEndian)
			{
				// The extra zero byte at the most significant end keeps the value non-negative.
				byte[] littleEndian = new byte[bigEndian.Length + 1];
				for (int i = 0; i < bigEndian.Length; i++)
				{
					littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
				}
				value = new BigInteger(littleEndian);
			}

			public static explicit operator LicensePart(long number)
			{
				return new LicensePart(new BigInteger(number));
			}

			public static bool operator ==(LicensePart left, uint right)
			{
				return left.value == right;
			}

			public static bool operator !=(LicensePart left, uint right)
			{
				return left.value != right;
			}

			public static bool operator >=(LicensePart left, LicensePart right)
			{
				return left.value >= right.value;
			}

			public static bool operator <=(LicensePart left, LicensePart right)
			{
				return left.value <= right.value;
			}

			public static LicensePart operator *(LicensePart left, LicensePart right)
			{
				return new LicensePart(left.value * right.value);
			}

			public LicensePart ModPow(LicensePart exponent, LicensePart modulus)
			{
				return new LicensePart(BigInteger.ModPow(value, exponent.value, modulus.value));
			}

			/// <summary>
			/// Unsigned big-endian bytes without leading zeros; zero gives one zero byte.
			/// </summary>
			public byte[] ToByteArray()
			{
				byte[] littleEndian = value.ToByteArray();
				int length = littleEndian.Length;
				if (length > 1 && littleEndian[length - 1] == 0)
				{
					length--;
				}
				byte[] bigEndian = new byte[length];
				for (int i = 0; i < length; i++)
				{
					bigEndian[i] = littleEndian[length - 1 - i];
				}
				return bigEndian;
			}

			/// <summary>
			/// The 32-bit words, least significant first; zero has one word.
			/// </summary>
			public uint[] Data
			{
				get
				{
					byte[] littleEndian = value.ToByteArray();
					uint[] words = new uint[Math.Max(1, (littleEndian.Length + 3) / 4)];
					for (int i = 0; i < littleEndian.Length; i++)
					{
						words[i / 4] |= (uint)littleEndian[i] << (8 * (i % 4));
					}
					int used = words.Length;
					while (used > 1 && words[used - 1] == 0)
					{
						used--;
					}
					Array.Resize(ref words, used);
					return words;
				}
			}

			public int DataLength
			{
				get
				{
					return Data.Length;
				}
			}

			public override bool Equals(object obj)
			{
				LicensePart other = obj as LicensePart;
				return !object.ReferenceEquals(other, null) && other.value == value;
			}

			public override int GetHashCode()
			{
				return value.GetHashCode();
			}

			private sealed partial class ModInverseCalculator
			{
				/// <summary>
				/// The inverse of value modulo a one-word modulus.
				/// </summary>
				private static uint SingleWordInverse(LicensePart value, uint modulus)
				{
					BigInteger a = modulus;
					BigInteger b = value.value % modulus;
					BigInteger previous = 0;
					BigInteger current = 1;
					while (!b.IsZero)
					{
						BigInteger quotient = BigInteger.DivRem(a, b, out BigInteger remainder);
						a = b;
						b = remainder;
						BigInteger next = previous - quotient * current;
						previous = current;
						current = next;
					}
					if (!a.IsOne)
					{
						throw new ArithmeticException(TextResources.StringTable.GetString(9778));
					}
					return (uint)(((previous % modulus) + modulus) % modulus);
				}

				private static LicensePart[] DivideWithRemainder(LicensePart dividend, LicensePart divisor)
				{
					BigInteger quotient = BigInteger.DivRem(dividend.value, divisor.value, out BigInteger remainder);
					return new LicensePart[2] { new LicensePart(quotient), new LicensePart(remainder) };
				}

				/// <summary>
				/// Subtraction modulo the modulus of ComputeInverse, kept non-negative.
				/// </summary>
				private sealed class ExtendedEuclid
				{
					private readonly BigInteger modulus;

					public ExtendedEuclid(LicensePart modulus)
					{
						this.modulus = modulus.value;
					}

					public LicensePart ModSubtract(LicensePart minuend, LicensePart subtrahend)
					{
						BigInteger difference = (minuend.value - subtrahend.value) % modulus;
						return new LicensePart(difference.Sign < 0 ? difference + modulus : difference);
					}
				}
			}
		}

		internal partial class LicenseKeyData : RSA
		{
			static LicenseKeyData()
			{
				// The MD5 DigestInfo; byte 13, the last byte of the MD5 OID, is zero here because
				// VerifySignature zeroes it in the block before comparing.
				DigestInfoPrefix = new byte[18] { 0x30, 0x20, 0x30, 0x0C, 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x02, 0x00, 0x05, 0x00, 0x04, 0x10 };
			}

			/// <summary>
			/// Hashes the data with ComputeHash and checks the signature over that hash.
			/// </summary>
			public bool VerifyData(byte[] data, byte[] signature)
			{
				return VerifySignature(TextResources.StringTable.ComputeHash(data), signature);
			}

			/// <summary>
			/// When the element is the expected one, its Base64 text becomes the field.
			/// </summary>
			private static bool ReadParameter(XmlTextReader reader, string name, string expected, ref LicensePart field)
			{
				if (name != expected)
				{
					return false;
				}
				field = new LicensePart(Convert.FromBase64String(reader.ReadString()));
				return true;
			}

			/// <summary>
			/// Pads with zeros on the left up to the given length.
			/// </summary>
			private static byte[] FitToLength(byte[] bytes, int length)
			{
				if (bytes.Length >= length)
				{
					return bytes;
				}
				byte[] result = new byte[length];
				Array.Copy(bytes, 0, result, length - bytes.Length, bytes.Length);
				return result;
			}

			private static bool BytesEqual(byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
			{
				return BytesMatchAt(first, second, firstOffset, secondOffset, count);
			}
		}
	}
}
