using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Licensing
{
	internal partial class MachineKeyLicenseProvider : LicenseProvider
	{
		internal partial class LicensePart
		{
			private sealed partial class ModInverseCalculator
			{
				public static LicensePart ComputeInverse(LicensePart value, LicensePart modulus)
				{
					if (modulus.DataLength == 1u)
					{
						return (LicensePart)SingleWordInverse(value, modulus.Data[0]);
					}
					LicensePart[] p = new LicensePart[2]
					{
			(LicensePart)0,
			(LicensePart)1
					};
					LicensePart[] q = new LicensePart[2];
					LicensePart[] remainders = new LicensePart[2]
					{
			(LicensePart)0,
			(LicensePart)0
					};
					int step = 0;
					LicensePart a = modulus;
					LicensePart b = value;
					ExtendedEuclid reducer = new ExtendedEuclid(modulus);
					while (b != 0u)
					{
						if (step > 1)
						{
							LicensePart next = reducer.ModSubtract(p[0], (p[1] * q[0]));
							p[0] = p[1];
							p[1] = next;
						}
						LicensePart[] divResult = DivideWithRemainder(a, b);
						q[0] = q[1];
						q[1] = divResult[0];
						remainders[0] = remainders[1];
						remainders[1] = divResult[1];
						a = b;
						b = divResult[1];
						step++;
					}
					if (remainders[0] != 1u)
					{
						throw new ArithmeticException(TextResources.StringTable.GetString(9778));
					}
					return reducer.ModSubtract(p[0], (p[1] * q[0]));
				}
			}
		}

		internal struct AdapterInfo
		{
			public IntPtr Next;
			public int ComboIndex;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string AdapterName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
			public string Description;
			public uint AddressLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] Address;
			public int Index;
			public uint Type;
			public uint DhcpEnabled;
			public IntPtr CurrentIpAddress;
			public HandleInfo IpAddressList;
			public HandleInfo GatewayList;
			public HandleInfo DhcpServer;
			public bool HaveWins;
			public HandleInfo PrimaryWinsServer;
			public HandleInfo SecondaryWinsServer;
			public int LeaseObtained;
			public int LeaseExpires;
		}

		internal struct HandleInfo
		{
			public IntPtr Next;
			public FixedText IpAddress;
			public FixedText IpMask;
			public int Context;
		}

		internal struct FixedText
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string String;
		}

		[GeneratedCode("wsdl", "2.0.50727.42")]
		internal delegate void LicenseChangedHandler(object sender, LicenseChangedEventArgs e);
	}
}
