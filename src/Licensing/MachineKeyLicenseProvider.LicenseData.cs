/*
 * Stores one license record and converts it to and from an encrypted Base64 string, alongside a
 * set of option defaults and a check for signed data. ConfigKeys fills its static strings once
 * from the shared string table. LicenseData uses the ...Key strings as field names:
 * SerializeEncrypted builds a list of alternating names and values in a buffer shared with
 * AppendKey and AppendValue, encrypts its UTF-16 bytes in CBC mode and returns Base64.
 * TryLoadEncrypted decodes and decrypts, splits the text on '|' and parses each pair with the
 * Parse helpers. LicenseDataLoader holds defaults and message texts, and checks a length-prefixed
 * signature with the enclosing class's static helpers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;

namespace Licensing
{
    internal partial class MachineKeyLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Each field holds a string read once from the shared string table. LicenseData compares
        /// and writes the ...Key fields as record field names, and LicenseDataLoader copies
        /// SignatureKeyName as its default label.
        /// </summary>
        internal class ConfigKeys
        {
            internal static string RegistryPath;

            internal static string ConfigKey02;

            internal static string AlternateRegistryPath;

            internal static string CommonDataFolder;

            internal static string ConfigKey05;

            internal static string ConfigKey06;

            internal static string ConfigKey07;

            internal static string ConfigKey08;

            internal static string ConfigKey09;

            internal static string ConfigKey10;

            internal static string ConfigKey11;

            internal static string ConfigKey12;

            internal static string ConfigKey13;

            internal static string SignatureKeyName;

            internal static string UsedDaysToken;

            internal static string RemainingDaysToken;

            internal static string RemainingRunsToken;

            internal static string GraceDaysToken;

            internal static string ExpiryDateToken;

            internal static string CurrentDateToken;

            internal static string ConfigKey21;

            internal static string ConfigKey22;

            internal static string ConfigKey23;

            internal static string ConfigKey24;

            internal static string RunCountToken;

            internal static string MaxRunsToken;

            internal static string MajorVersionKey;

            internal static string MinorVersionKey;

            internal static string ClientCountKey;

            internal static string RetryCountKey;

            internal static string MachineIdKey;

            internal static string IssuedDateKey;

            internal static string LastCheckDateKey;

            internal static string CustomerNameKey;

            internal static string ExpiryDateKey;

            internal static string ActiveFlagKey;

            internal static string EmailKey;

            internal static string NotesKey;

            internal static string ConfigKey37;

            internal static string ConfigKey38;

            /// <summary>
            /// The static constructor runs once, before the first access to any field, so every
            /// value is in place before LicenseData or LicenseDataLoader reads it. If a lookup
            /// throws, that first access fails with a TypeInitializationException.
            /// </summary>
            static ConfigKeys()
            {
                RegistryPath = TextResources.StringTable.GetString(3140);
                ConfigKey02 = TextResources.StringTable.GetString(3186);
                AlternateRegistryPath = TextResources.StringTable.GetString(3202);
                CommonDataFolder = TextResources.StringTable.GetString(3252);
                ConfigKey05 = TextResources.StringTable.GetString(3292);
                ConfigKey06 = TextResources.StringTable.GetString(3330);
                ConfigKey07 = TextResources.StringTable.GetString(3362);
                ConfigKey08 = TextResources.StringTable.GetString(3400);
                ConfigKey09 = TextResources.StringTable.GetString(3442);
                ConfigKey10 = TextResources.StringTable.GetString(3484);
                ConfigKey11 = TextResources.StringTable.GetString(3522);
                ConfigKey12 = TextResources.StringTable.GetString(3560);
                ConfigKey13 = TextResources.StringTable.GetString(3606);
                SignatureKeyName = TextResources.StringTable.GetString(3640);
                UsedDaysToken = TextResources.StringTable.GetString(3702);
                RemainingDaysToken = TextResources.StringTable.GetString(3734);
                RemainingRunsToken = TextResources.StringTable.GetString(3760);
                GraceDaysToken = TextResources.StringTable.GetString(3790);
                ExpiryDateToken = TextResources.StringTable.GetString(3814);
                CurrentDateToken = TextResources.StringTable.GetString(3852);
                ConfigKey21 = TextResources.StringTable.GetString(3884);
                ConfigKey22 = TextResources.StringTable.GetString(3926);
                ConfigKey23 = TextResources.StringTable.GetString(3962);
                ConfigKey24 = TextResources.StringTable.GetString(4000);
                RunCountToken = TextResources.StringTable.GetString(4034);
                MaxRunsToken = TextResources.StringTable.GetString(4070);
                MajorVersionKey = TextResources.StringTable.GetString(4098);
                MinorVersionKey = TextResources.StringTable.GetString(4104);
                ClientCountKey = TextResources.StringTable.GetString(4110);
                RetryCountKey = TextResources.StringTable.GetString(4116);
                MachineIdKey = TextResources.StringTable.GetString(4122);
                IssuedDateKey = TextResources.StringTable.GetString(4128);
                LastCheckDateKey = TextResources.StringTable.GetString(4134);
                CustomerNameKey = TextResources.StringTable.GetString(4140);
                ExpiryDateKey = TextResources.StringTable.GetString(4146);
                ActiveFlagKey = TextResources.StringTable.GetString(4152);
                EmailKey = TextResources.StringTable.GetString(4158);
                NotesKey = TextResources.StringTable.GetString(4164);
                ConfigKey37 = TextResources.StringTable.GetString(4170);
                ConfigKey38 = TextResources.StringTable.GetString(4178);
            }
        }

        /// <summary>
        /// Holds one license record in memory; any field that a loaded string does not name keeps
        /// its constructor default.
        /// </summary>
        internal class LicenseData
        {
            internal DateTime IssuedDate;

            internal DateTime LastCheckDate;

            internal DateTime ExpiryDate;

            internal int MajorVersion;

            internal int MinorVersion;

            internal int ClientCount;

            /// <summary>
            /// Written and read as an unsigned 64-bit decimal number, unlike the int fields, which
            /// use Int32 conversion.
            /// </summary>
            internal ulong MachineId;

            internal int RetryCount;

            internal string CustomerName;

            /// <summary>
            /// Stored as one of two string-table texts; only the text ParseFlag matches reads back
            /// as true.
            /// </summary>
            internal bool IsActive;

            internal string Email;

            internal string Notes;

            /// <summary>
            /// Shared working text for SerializeEncrypted, AppendKey and AppendValue. It is reset
            /// at the start of each serialization and keeps the last Base64 result afterwards, so
            /// Append calls made outside SerializeEncrypted extend whatever text it last held.
            /// </summary>
            private string serializationBuffer;

            public LicenseData()
            {
                IssuedDate = DateTime.Now;
                LastCheckDate = DateTime.Now;
                // ExpiryDate starts at 1 January 1700 rather than DateTime.MinValue; a record
                // loaded without an expiry entry keeps this value.
                ExpiryDate = new DateTime(1700, 1, 1);
                ClientCount = 1;
                CustomerName = "";
                IsActive = true;
                Email = "";
                Notes = "";
                serializationBuffer = "";
            }

            /// <summary>
            /// Decodes Base64, decrypts with the string table's algorithm in CBC mode using the
            /// given key and IV, reads the plain bytes as UTF-16, then fills fields from
            /// alternating name/value parts. Only failures while parsing pairs return false. A bad
            /// Base64 string or a decryption failure throws from the steps before the try block
            /// instead.
            /// </summary>
            internal bool TryLoadEncrypted(string data, byte[] key, byte[] iv)
            {
                byte[] cipherBytes = Convert.FromBase64String(data);
                SymmetricAlgorithm algorithm = TextResources.StringTable.CreateAlgorithm();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);
                MemoryStream plainStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(plainStream, decryptor, CryptoStreamMode.Write);
                cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                // FlushFinalBlock processes the last block and its padding; without it the tail of
                // the plain text would be missing from plainStream when ToArray runs.
                cryptoStream.FlushFinalBlock();
                byte[] plainBytes = plainStream.ToArray();
                plainStream.Close();
                cryptoStream.Close();
                // The data parameter is reused for the decrypted text; the caller's string is not
                // changed.
                data = System.Text.Encoding.Unicode.GetString(plainBytes, 0, plainBytes.Length);
                string[] parts;
                int index;
                try
                {
                    parts = data.Split('|');
                    // parts.Length / 2 rounds down, so a trailing name without a value is skipped.
                    // For example, with 5 parts index runs 0 and 1, reading parts 0/1 and 2/3 and
                    // ignoring part 4. Unknown names are ignored, and a repeated name keeps its
                    // last value.
                    for (index = 0; index < parts.Length / 2; index++)
                    {
                        if (parts[index * 2] == ConfigKeys.MajorVersionKey)
                        {
                            // Non-numeric text makes Convert throw, and the catch turns that into
                            // false. Fields already set by earlier pairs stay changed, so a failed
                            // load can leave the record partly updated.
                            MajorVersion = ParseInt(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.MinorVersionKey)
                        {
                            MinorVersion = ParseInt(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.ClientCountKey)
                        {
                            ClientCount = ParseInt(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.RetryCountKey)
                        {
                            RetryCount = ParseInt(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.MachineIdKey)
                        {
                            MachineId = ParseULong(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.IssuedDateKey)
                        {
                            IssuedDate = ParseDate(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.LastCheckDateKey)
                        {
                            LastCheckDate = ParseDate(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.ExpiryDateKey)
                        {
                            ExpiryDate = ParseDate(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.ActiveFlagKey)
                        {
                            IsActive = ParseFlag(parts[index * 2 + 1]);
                        }
                        else if (parts[index * 2] == ConfigKeys.CustomerNameKey)
                        {
                            // Text values are taken as they are. A value containing '|' splits
                            // into extra parts and misaligns every later name/value pair.
                            CustomerName = parts[index * 2 + 1];
                        }
                        else if (parts[index * 2] == ConfigKeys.EmailKey)
                        {
                            Email = parts[index * 2 + 1];
                        }
                        else if (parts[index * 2] == ConfigKeys.NotesKey)
                        {
                            Notes = parts[index * 2 + 1];
                        }
                    }
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Returns true only for an exact, case-sensitive match with string-table entry 296,
            /// the same text AppendValue writes for true. Any other text, including null, gives
            /// false without throwing.
            /// </summary>
            internal bool ParseFlag(string value)
            {
                if (value == TextResources.StringTable.GetString(296)) return true;
                return false;
            }

            /// <summary>
            /// Convert.ToInt32 returns 0 for null. It throws FormatException for non-numeric text
            /// and OverflowException for out-of-range text such as "3000000000"; TryLoadEncrypted
            /// catches both.
            /// </summary>
            internal int ParseInt(string value)
            {
                return Convert.ToInt32(value);
            }

            /// <summary>
            /// Convert.ToUInt64 returns 0 for null and throws OverflowException for negative text
            /// such as "-1".
            /// </summary>
            internal ulong ParseULong(string value)
            {
                return Convert.ToUInt64(value);
            }

            /// <summary>
            /// Reads fixed positions: characters 0-3 give the year, 4-5 the month and 6-7 the day.
            /// When the text is longer than 8 characters, 8-9 give the hour and 10-11 the minute.
            /// Seconds are always 0. Eight-character text takes its hour and minute from
            /// string-table entries 4184 and 296. Shorter text makes Substring throw, and so does a
            /// length of 9 to 11, when the hour or minute is read.
            /// </summary>
            internal DateTime ParseDate(string value)
            {
                string year = value.Substring(0, 4);
                string month = value.Substring(4, 2);
                string day = value.Substring(6, 2);
                string hour = TextResources.StringTable.GetString(4184);
                string minute = TextResources.StringTable.GetString(296);
                if (value.Length > 8)
                {
                    hour = value.Substring(8, 2);
                    minute = value.Substring(10, 2);
                }
                // Text ending in the string-table suffix is read as UTC and converted to the
                // machine's local time. Otherwise the parts build a DateTime of unspecified kind.
                bool isUtc = value.EndsWith(TextResources.StringTable.GetString(4190));
                if (isUtc)
                {
                    return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(minute), 0, DateTimeKind.Utc).ToLocalTime();
                }
                return new DateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(minute), 0);
            }

            /// <summary>
            /// Writes all twelve fields in a fixed order as alternating names and values joined by
            /// string-table entry 4200. It then encrypts the UTF-16 bytes with the string table's
            /// algorithm in CBC mode, using the given key and IV, and returns Base64. Dates are
            /// written without seconds and without any UTC suffix.
            /// </summary>
            internal string SerializeEncrypted(byte[] key, byte[] iv)
            {
                // The buffer is reset first, so the first AppendKey sees it empty and adds no
                // leading separator.
                serializationBuffer = "";
                AppendKey(ConfigKeys.MajorVersionKey);
                AppendValue(MajorVersion);
                AppendKey(ConfigKeys.MinorVersionKey);
                AppendValue(MinorVersion);
                AppendKey(ConfigKeys.ClientCountKey);
                AppendValue(ClientCount);
                AppendKey(ConfigKeys.RetryCountKey);
                AppendValue(RetryCount);
                AppendKey(ConfigKeys.MachineIdKey);
                AppendValue(MachineId);
                AppendKey(ConfigKeys.IssuedDateKey);
                AppendValue(IssuedDate);
                AppendKey(ConfigKeys.LastCheckDateKey);
                AppendValue(LastCheckDate);
                AppendKey(ConfigKeys.ExpiryDateKey);
                AppendValue(ExpiryDate);
                AppendKey(ConfigKeys.ActiveFlagKey);
                AppendValue(IsActive);
                AppendKey(ConfigKeys.CustomerNameKey);
                AppendValue(CustomerName);
                AppendKey(ConfigKeys.EmailKey);
                AppendValue(Email);
                AppendKey(ConfigKeys.NotesKey);
                AppendValue(Notes);
                // UTF-16 matches the Encoding.Unicode decoding in TryLoadEncrypted.
                byte[] plainBytes = System.Text.Encoding.Unicode.GetBytes(serializationBuffer);
                SymmetricAlgorithm algorithm = TextResources.StringTable.CreateAlgorithm();
                algorithm.Mode = CipherMode.CBC;
                ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);
                MemoryStream cipherStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(cipherStream, encryptor, CryptoStreamMode.Write);
                cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                cryptoStream.FlushFinalBlock();
                byte[] cipherBytes = cipherStream.ToArray();
                cipherStream.Close();
                cryptoStream.Close();
                // The Base64 text stays in the buffer after the method returns, as well as being
                // returned.
                serializationBuffer = Convert.ToBase64String(cipherBytes);
                return serializationBuffer;
            }

            /// <summary>
            /// Adds the separator only when the buffer already has text, so the output starts with
            /// a name rather than a separator.
            /// </summary>
            internal void AppendKey(string key)
            {
                if (serializationBuffer.Length > 0)
                {
                    serializationBuffer += TextResources.StringTable.GetString(4200);
                }
                serializationBuffer += key;
            }

            /// <summary>
            /// Always adds the separator first, because a value always follows its name. Type tests
            /// run in the order int, DateTime, ulong, string, bool. A boxed value of any other
            /// type, such as long, and null both reach the final throw.
            /// </summary>
            internal void AppendValue(object value)
            {
                serializationBuffer += TextResources.StringTable.GetString(4200);
                if (value is int)
                {
                    serializationBuffer += ((int)value).ToString();
                    return;
                }
                if (value is DateTime)
                {
                    // Year, month, day, hour and minute are formatted with string-table formats,
                    // one for the year and another for the other four, and joined with no
                    // separator. ParseDate reads them back at fixed positions, so each part must
                    // come out at the width ParseDate expects.
                    serializationBuffer += ((DateTime)value).Year.ToString(TextResources.StringTable.GetString(4206)) + ((DateTime)value).Month.ToString(TextResources.StringTable.GetString(4214)) + ((DateTime)value).Day.ToString(TextResources.StringTable.GetString(4214)) + ((DateTime)value).Hour.ToString(TextResources.StringTable.GetString(4214)) + ((DateTime)value).Minute.ToString(TextResources.StringTable.GetString(4214));
                    return;
                }
                if (value is ulong)
                {
                    serializationBuffer += ((ulong)value).ToString();
                    return;
                }
                if (value is string)
                {
                    serializationBuffer += value.ToString();
                    return;
                }
                if (value is bool)
                {
                    // Writes entry 296 for true and 4184 for false; ParseFlag reads anything other
                    // than entry 296 as false.
                    if ((bool)value)
                    {
                        serializationBuffer += TextResources.StringTable.GetString(296);
                    }
                    else
                    {
                        serializationBuffer += TextResources.StringTable.GetString(4184);
                    }
                    return;
                }
                throw new Exception(TextResources.StringTable.GetString(4222));
            }
        }

        internal partial class LicenseDataLoader
        {
            /// <summary>
            /// The loader's fields hold option values and message texts, and the constructor sets
            /// their starting values.
            /// </summary>
            internal string ProductName;

            internal ArrayList ValidationMessages;

            internal bool CheckOnStartup;

            internal bool AllowOffline;

            internal bool EnableLogging;

            internal bool UseProxy;

            internal bool SilentMode;

            internal string ServerUrl;

            internal string FallbackUrl;

            internal bool AutoRenew;

            internal bool ShowReminder;

            internal bool AllowTrial;

            internal bool RequireInternet;

            internal bool LockToMachine;

            internal bool AllowTransfer;

            internal bool NotifyByEmail;

            internal bool ShowExpiryWarning;

            internal bool StrictMode;

            internal string ActivationCode;

            internal bool ValidateOnStart;

            internal bool UseCache;

            internal bool AllowOverride;

            internal string LicenseFileName;

            internal bool IsDemo;

            internal int TrialDays;

            internal string SignatureKeyLabel;

            internal int MaxRetries;

            internal int RetryDelaySeconds;

            internal bool IsOfflineAllowed;

            internal bool ShowWarnings;

            internal int GraceDays;

            internal bool RequireSignature;

            internal DateTime NextCheckDate;

            internal bool AutoUpdate;

            internal int WarningDays;

            internal bool SendUsageStats;

            internal int ReminderDays;

            internal bool LogVerbose;

            internal int CacheMinutes;

            internal bool ShowSplash;

            internal int Priority;

            internal bool ShowTrayIcon;

            internal bool CheckSystemClock;

            internal bool AllowRemoteRevoke;

            internal bool AllowBackupCopy;

            internal bool ShowActivationPrompt;

            internal bool EnableFeatureFlags;

            internal bool AllowSeatSharing;

            internal bool AllowLanActivation;

            internal bool ShowOfflineBanner;

            internal bool AllowClockRollback;

            internal bool AllowGracePeriod;

            internal bool AllowTransferRequest;

            internal bool AllowRenewalReminder;

            internal bool ShowLicenseDetails;

            internal bool AllowUpgradePrompt;

            internal bool AllowDowngrade;

            internal bool AllowExport;

            internal string ValidMessage;

            internal string ExpiredMessage;

            internal string TrialMessage;

            internal string OfflineMessage;

            internal string InvalidMessage;

            internal string TransferMessage;

            internal string ActivationMessage;

            internal string RenewalMessage;

            internal string ReminderMessage;

            internal string SeatLimitMessage;

            internal string ClockErrorMessage;

            internal bool EnableHeartbeat;

            internal int HeartbeatSeconds;

            internal string LastError;

            internal string StatusText;

            internal Hashtable ValueCache;

            /// <summary>
            /// Static, so one value is shared by every loader instance; the constructor leaves it
            /// untouched.
            /// </summary>
            internal static LicenseKeyData LicenseCache;

            /// <summary>
            /// Sets only the options listed here. Every other bool stays false and every other
            /// number 0: EnableLogging, UseProxy and StrictMode start off, and RetryDelaySeconds
            /// starts at 0. NextCheckDate is set to one day after construction time. All non-empty
            /// texts come from the string table.
            /// </summary>
            public LicenseDataLoader()
            {
                ProductName = "";
                ValidationMessages = new ArrayList();
                CheckOnStartup = true;
                AllowOffline = true;
                ServerUrl = "";
                FallbackUrl = "";
                AllowTrial = true;
                AllowTransfer = true;
                ActivationCode = "";
                ValidateOnStart = true;
                LicenseFileName = TextResources.StringTable.GetString(4258);
                TrialDays = 28;
                SignatureKeyLabel = ConfigKeys.SignatureKeyName;
                MaxRetries = 5;
                GraceDays = 31;
                NextCheckDate = DateTime.Now.AddDays(1d);
                WarningDays = 20;
                ReminderDays = 10;
                CacheMinutes = 60;
                Priority = 1;
                CheckSystemClock = true;
                AllowRemoteRevoke = true;
                AllowBackupCopy = true;
                ShowActivationPrompt = true;
                EnableFeatureFlags = true;
                AllowSeatSharing = true;
                AllowLanActivation = true;
                ShowOfflineBanner = true;
                AllowClockRollback = true;
                AllowGracePeriod = true;
                AllowTransferRequest = true;
                AllowRenewalReminder = true;
                AllowUpgradePrompt = true;
                AllowDowngrade = true;
                AllowExport = true;
                ValidMessage = TextResources.StringTable.GetString(4276);
                ExpiredMessage = TextResources.StringTable.GetString(4588);
                TrialMessage = TextResources.StringTable.GetString(4810);
                OfflineMessage = TextResources.StringTable.GetString(5238);
                InvalidMessage = TextResources.StringTable.GetString(5508);
                TransferMessage = TextResources.StringTable.GetString(5682);
                ActivationMessage = TextResources.StringTable.GetString(6016);
                RenewalMessage = TextResources.StringTable.GetString(6070);
                ReminderMessage = TextResources.StringTable.GetString(6232);
                SeatLimitMessage = TextResources.StringTable.GetString(6424);
                ClockErrorMessage = TextResources.StringTable.GetString(6610);
                EnableHeartbeat = true;
                HeartbeatSeconds = 90;
                LastError = "";
                StatusText = TextResources.StringTable.GetString(6720);
                ValueCache = new Hashtable();
            }

            /// <summary>
            /// Expects a blob laid out as a four-byte signature length, the signature bytes, then
            /// the signed content. Any exception while reading or checking returns false rather
            /// than propagating.
            /// </summary>
            internal bool VerifySignature(byte[] signedData)
            {
                try
                {
                    MemoryStream stream = new MemoryStream(signedData);
                    BinaryReader reader = new BinaryReader(stream);
                    stream.Position = 0;
                    // BinaryReader.ReadInt32 reads four bytes in little-endian order. A negative
                    // length makes ReadBytes throw, which the catch turns into false.
                    byte[] signature = reader.ReadBytes(reader.ReadInt32());
                    // The content is every remaining byte: for a 300-byte blob with a 256-byte
                    // signature, 300 - 4 - 256 = 40 bytes. If the declared length exceeds the
                    // data, ReadBytes returns fewer bytes. The subtraction then uses the count
                    // actually read and leaves the content empty.
                    byte[] content = reader.ReadBytes((int)(stream.Length - 4 - signature.Length));
                    reader.Close();
                    // The call is qualified with the class name because this instance method has
                    // the same name and would otherwise hide the enclosing static one. The key
                    // comes from LoadRsaKey with string-table entry 474 and 2048.
                    if (MachineKeyLicenseProvider.VerifySignature(MachineKeyLicenseProvider.LoadRsaKey(TextResources.StringTable.GetString(474), 2048), content, signature)) return true;
                    return false;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reads a one-byte length, so a chunk holds at most 255 bytes. It copies that many
            /// bytes after the length byte and moves offset past both. For example, with offset 10
            /// and buffer[10] = 3, bytes 11 to 13 are returned and offset becomes 14. A buffer too
            /// short makes Array.Copy throw before offset is changed.
            /// </summary>
            private static byte[] ReadLengthPrefixed(ref int offset, byte[] buffer)
            {
                byte[] result = new byte[(int)buffer[offset]];
                Array.Copy(buffer, offset + 1, result, 0, result.Length);
                offset = offset + 1 + result.Length;
                return result;
            }
        }
    }
}
