/*
 * Builds hardware-derived fingerprint strings and an activation key for the license provider. The
 * three public builders differ only in which reader delegates they pass to BuildFingerprint.
 * BuildFingerprint works under InitLock: it can first check the stored machineFingerprint, then
 * hashes each chosen reading and appends two formatted hash bytes per group, with six groups in
 * all. A component that is left out is filled from a hash of the text built so far, so the group
 * count never changes. GenerateLicenseKey encrypts a table string, optionally prefixed with
 * KeyPrefix, through EncryptToBase64, then reformats the result into a grouped key.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using System.Security.Cryptography;
using System.Security;
using System.ComponentModel;
using System.IO;
using Licensing;
using LicenseCrypto = TextResources.StringTable;
namespace Licensing
{
    internal partial class MachineKeyLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// The include flags map by position onto the readers passed here, so includeComponent5
        /// controls the QuerySerialNumber reading and includeComponent6 controls QueryVolumeId.
        /// </summary>
        internal static string BuildMachineFingerprint(bool includeComponent1, bool includeComponent2, bool includeComponent3, bool includeComponent4, bool includeComponent5, bool includeComponent6, bool useStoredKey)
        {
            return BuildFingerprint(QueryProcessorId, QueryMacId, QueryMotherboardId, QueryNicId, QuerySerialNumber, QueryVolumeId, includeComponent1, includeComponent2, includeComponent3, includeComponent4, includeComponent5, includeComponent6, useStoredKey);
        }

        /// <summary>
        /// The machine's other readings of the same hardware: the adapter MAC, the system id and
        /// the disk serial in place of the primary MAC, board and disk readers.
        /// </summary>
        internal static string BuildHostFingerprint(bool includeComponent1, bool includeComponent2, bool includeComponent3, bool includeComponent4, bool includeComponent5, bool includeComponent6, bool useStoredKey)
        {
            // Components 1, 5 and 6 use the same readers as BuildMachineFingerprint. With only
            // those flags set, both builders produce the same string, because the fillers depend
            // only on text that is already equal.
            return BuildFingerprint(QueryProcessorId, QueryAdapterMac, QuerySystemId, QueryDiskSerial, QuerySerialNumber, QueryVolumeId, includeComponent1, includeComponent2, includeComponent3, includeComponent4, includeComponent5, includeComponent6, useStoredKey);
        }

        /// <summary>
        /// As BuildHostFingerprint, with the native adapter address as the MAC reading.
        /// </summary>
        internal static string BuildUserFingerprint(bool includeComponent1, bool includeComponent2, bool includeComponent3, bool includeComponent4, bool includeComponent5, bool includeComponent6, bool useStoredKey)
        {
            // This differs from BuildHostFingerprint only in component 2, so the two results match
            // whenever includeComponent2 is false.
            return BuildFingerprint(QueryProcessorId, QueryAdapterAddress, QuerySystemId, QueryDiskSerial, QuerySerialNumber, QueryVolumeId, includeComponent1, includeComponent2, includeComponent3, includeComponent4, includeComponent5, includeComponent6, useStoredKey);
        }

        /// <summary>
        /// The six-group form that the machine, host and user fingerprints share; each passes the
        /// readers of its components.
        /// </summary>
        private static string BuildFingerprint(Func<string> readComponent1, Func<string> readComponent2, Func<string> readComponent3, Func<string> readComponent4, Func<string> readComponent5, Func<string> readComponent6, bool includeComponent1, bool includeComponent2, bool includeComponent3, bool includeComponent4, bool includeComponent5, bool includeComponent6, bool useStoredKey)
        {
            string fingerprint;

            // The whole build, including every reader call, runs under InitLock, so concurrent
            // builds run one at a time alongside other code that takes the same lock.
            lock (InitLock)
            {
                // A null or shorter stored fingerprint skips the check instead of failing the
                // build.
                if (useStoredKey && machineFingerprint != null && machineFingerprint.Length >= 29)
                {
                    CheckStoredKey(machineFingerprint, includeComponent1, includeComponent2, includeComponent3, includeComponent4, includeComponent5, includeComponent6);
                }

                string result;
                byte[] hash;

                // Component 5 is written first, so the group order is 5, 1, 2, 3, 4, 6. A reading
                // that is included contributes bytes 3 and 11 of its hash, each formatted with
                // table format 1714. Hash byte 15 is read further down, so the hash must be at
                // least 16 bytes long.
                if (includeComponent5)
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(readComponent5()));
                    result = hash[3].ToString(LicenseCrypto.GetString(1714));
                    result = result + hash[11].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }
                else
                {
                    // Without component 5, the first group is a fixed table string, and it seeds
                    // the fillers of every later excluded group.
                    result = LicenseCrypto.GetString(1722);
                }

                if (includeComponent1)
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(readComponent1()));
                    result += hash[3].ToString(LicenseCrypto.GetString(1714)) + hash[11].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }
                else
                {
                    // An excluded group hashes the accumulated text and takes a byte pair that
                    // differs by position (6/7, 15/7, 2/14, 1/9, 6/8). With all flags false, every
                    // group follows from the fixed first group, so the result is the same on any
                    // machine.
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(result));
                    result += hash[6].ToString(LicenseCrypto.GetString(1714)) + hash[7].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }

                if (includeComponent2)
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(readComponent2()));
                    result += hash[3].ToString(LicenseCrypto.GetString(1714)) + hash[11].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }
                else
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(result));
                    result += hash[15].ToString(LicenseCrypto.GetString(1714)) + hash[7].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }

                if (includeComponent3)
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(readComponent3()));
                    result += hash[3].ToString(LicenseCrypto.GetString(1714)) + hash[11].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }
                else
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(result));
                    result += hash[2].ToString(LicenseCrypto.GetString(1714)) + hash[14].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }

                if (includeComponent4)
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(readComponent4()));
                    result += hash[3].ToString(LicenseCrypto.GetString(1714)) + hash[11].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }
                else
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(result));
                    result += hash[1].ToString(LicenseCrypto.GetString(1714)) + hash[9].ToString(LicenseCrypto.GetString(1714)) + LicenseCrypto.GetString(60);
                }

                // The last group has no separator appended, which gives six groups joined by five
                // separators.
                if (includeComponent6)
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(readComponent6()));
                    result += hash[3].ToString(LicenseCrypto.GetString(1714)) + hash[11].ToString(LicenseCrypto.GetString(1714));
                }
                else
                {
                    hash = LicenseCrypto.ComputeHash(Encoding.Unicode.GetBytes(result));
                    result += hash[6].ToString(LicenseCrypto.GetString(1714)) + hash[8].ToString(LicenseCrypto.GetString(1714));
                }

                // The result is captured inside the lock and returned after the lock is released.
                fingerprint = result;
            }
            return fingerprint;
        }

        /// <summary>
        /// This encrypts the UTF-16 bytes of plainText in CBC mode with a fixed key and IV, so
        /// equal inputs always give equal Base64 output. The algorithm from CreateAlgorithm must
        /// accept a 32-byte key and a 16-byte IV, or CreateEncryptor throws.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string EncryptToBase64(string plainText)
        {
            byte[] key = new byte[32]; /* placeholder key */
            byte[] iv = new byte[16]; /* placeholder IV */
            SymmetricAlgorithm algorithm = LicenseCrypto.CreateAlgorithm();
            algorithm.Mode = CipherMode.CBC;
            ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            byte[] plainBytes = Encoding.Unicode.GetBytes(plainText);
            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // FlushFinalBlock writes the padded last block. Reading the stream before this call
            // would miss it.
            cryptoStream.FlushFinalBlock();
            byte[] encrypted = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(encrypted);
        }
        internal static string GenerateLicenseKey(bool usePrefix)
        {
            if (usePrefix)
            {
                // KeyPrefix is refreshed before it is read below. The call is made only in
                // prefixed mode.
                RefreshKeyPrefix();
            }
            string key = LicenseCrypto.GetString(1752);
            // An empty prefix leaves the table string unchanged even when usePrefix is true.
            if (usePrefix && KeyPrefix.Length > 0)
            {
                key = KeyPrefix + key;
            }
            key = EncryptToBase64(key);
            // The Base64 text is re-encoded as UTF-16, so each character gives its code byte
            // followed by a zero byte. For example, 'Q' becomes 0x51, 0x00. The first 16 bytes
            // therefore cover only the first eight Base64 characters, and every odd byte is zero.
            byte[] keyBytes = Encoding.Unicode.GetBytes(key);
            key = "";
            for (int i = 0; i < 16; i++)
            {
                key += keyBytes[i].ToString(LicenseCrypto.GetString(1714));
            }
            // The 32 characters from the loop (assuming format 1714 yields two characters per
            // byte, as it does for the other groups) are wrapped in two table strings before the
            // separators are inserted.
            key = LicenseCrypto.GetString(1836) + key + LicenseCrypto.GetString(1842);
            // Each insert shifts the text after it, so the later positions count the separators
            // already inserted. With a one-character separator, the inserts land five characters
            // apart in the growing string.
            key = key.Insert(9, LicenseCrypto.GetString(60));
            key = key.Insert(14, LicenseCrypto.GetString(60));
            key = key.Insert(19, LicenseCrypto.GetString(60));
            key = key.Insert(24, LicenseCrypto.GetString(60));
            if (usePrefix)
            {
                // Only the prefixed call stores the key in ActivationCode. The unprefixed form is
                // returned and nothing else.
                ActivationCode = key;
            }
            return key;
        }
    }
}
