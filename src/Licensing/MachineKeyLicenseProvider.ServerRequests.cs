/*
 * Holds the license provider's path and hash helpers, a seeded pseudo-random generator, and the
 * calls that ask a license server for a license and act on its answer. The generator keeps its
 * state in checksumA to checksumD, and every Next method and FillRandomBytes moves that same state
 * forward, so Seed should run before the first draw. TryLoadLicense and TryActivateRemoteLicense
 * each send a request holding a random nonce and a machine fingerprint. They sort the reply into
 * Blocked or Rejected, and on success start a timer that keeps the license alive. CheckLicense
 * loads or rebuilds the stored fingerprints and may start the 500 ms release timer.
 */
namespace Licensing 
{
    using System;
    using System.ComponentModel;
    using System.ServiceModel;

    internal partial class MachineKeyLicenseProvider : System.ComponentModel.LicenseProvider
    {
        /// <summary>
        /// Passes the temp directory and "assembly name + GetString(26) + fileName" into the format
        /// string from GetString(0), so the file lands beside other temp files that carry the same
        /// assembly name.
        /// </summary>
        internal static string BuildTempFilePath(string fileName)
        {
            return System.String.Format(TextResources.StringTable.GetString(0), System.IO.Path.GetTempPath(), typeof(ILLicenseModule).Assembly.GetName().Name + TextResources.StringTable.GetString(26) + fileName);
        }

        /// <summary>
        /// Turns text into an uppercase hex digest. Null or empty input gives String.Empty and
        /// hashes nothing.
        /// </summary>
        internal static string ComputeHexHash(string text)
        {
            if (text == null || text.Length == 0)
            {
                return System.String.Empty;
            }
            // Encoding.Default is the machine's ANSI code page. Text that is not ASCII can
            // therefore hash differently on machines with different code pages.
            byte[] textBytes = System.Text.Encoding.Default.GetBytes(text);
            byte[] hash = TextResources.StringTable.ComputeHash(textBytes);
            // BitConverter.ToString writes pairs split by hyphens, such as "0A-FF". Whatever
            // GetString(60) returns is then removed from that text.
            return System.BitConverter.ToString(hash).Replace(TextResources.StringTable.GetString(60), "");
        }

        /// <summary>
        /// At design time a LicenseContext may offer an ITypeResolutionService, and the directory
        /// of the resolved assembly path wins. Otherwise the path comes from the assembly's
        /// CodeBase or from its module file.
        /// </summary>
        internal static string GetLicenseDirectory(System.ComponentModel.LicenseContext context)
        {
            string directory = null;
            if (context != null)
            {
                System.ComponentModel.Design.ITypeResolutionService resolver = context.GetService(typeof(System.ComponentModel.Design.ITypeResolutionService)) as System.ComponentModel.Design.ITypeResolutionService;
                if (resolver != null)
                {
                    directory = System.IO.Path.GetDirectoryName(resolver.GetPathOfAssembly(typeof(ILLicenseModule).Assembly.GetName()));
                }
            }
            if (directory != null)
            {
                return directory;
            }
            // Reached when there is no context, no resolver, or a null path from the resolver.
            // Path.GetDirectoryName on a null path returns null, so this fallback takes over.
            directory = typeof(ILLicenseModule).Assembly.CodeBase;
            if (directory.StartsWith(TextResources.StringTable.GetString(66)))
            {
                directory = directory.Replace(TextResources.StringTable.GetString(66), "");
            }
            else
            {
                // When CodeBase lacks the GetString(66) prefix, the module's fully qualified file
                // name is used instead of the CodeBase text.
                directory = typeof(ILLicenseModule).Module.FullyQualifiedName;
            }
            return System.IO.Path.GetDirectoryName(directory);
        }

        /// <summary>
        /// Sets all four state words. Only checksumA depends on the caller, so two equal seeds give
        /// the same sequence from every Next method that follows.
        /// </summary>
        internal void Seed(int seed)
        {
            checksumA = (uint)seed;
            checksumB = seedMultiplierA;
            checksumC = seedMultiplierB;
            checksumD = seedIncrement;
        }

        /// <summary>
        /// One step of a xorshift generator with shifts 11, 8 and 19: the four words rotate, and
        /// the new checksumD mixes the old checksumA with the old checksumD.
        /// </summary>
        internal int NextInt() //random number generator
        {
            uint shifted = checksumA ^ (checksumA << 11);
            checksumA = checksumB;
            checksumB = checksumC;
            checksumC = checksumD;
            checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8));
            // Masking with int.MaxValue keeps the low 31 bits. If they are all ones, another step
            // is drawn, so the result lies in 0 to int.MaxValue - 1.
            uint result = checksumD & 2147483647;
            if (result == 2147483647)//equal to int.MaxValue
            {
                return NextInt();
            }
            return (int)result;
        }
        /// <summary>
        /// Throws for a negative bound. Otherwise it advances the state once, takes the low 31
        /// bits, scales them by twoToMinus31 and by upperBound, and truncates. A bound of 0 always
        /// gives 0.
        /// </summary>
        internal int NextIntUpTo(int upperBound)
        {
            if (upperBound < 0)
            {
                throw new System.Exception(System.String.Concat("aBoundary -> '", upperBound.ToString(), "' must be >= 0 "));
            }
            uint shifted = checksumA ^ (checksumA << 11);
            checksumA = checksumB;
            checksumB = checksumC;
            checksumC = checksumD;
            return (int)(twoToMinus31 * (int.MaxValue & (int)(checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8)))) * upperBound);
        }
        /// <summary>
        /// Delegates to NextIntBetween. If that result ever falls outside minValue to maxValue,
        /// maxValue is returned instead.
        /// </summary>
        internal int NextIntClamped(int minValue, int maxValue) //between minValue and maxValue
        {
            int result = NextIntBetween(minValue, maxValue);
            if (result < minValue || result > maxValue)
            {
                return maxValue;
            }
            return result;
        }
        /// <summary>
        /// Throws when minValue &gt; maxValue, before the state moves. The state then advances
        /// exactly once, whichever branch computes the result.
        /// </summary>
        private int NextIntBetween(int minValue, int maxValue) //between the minValue and maxValue.
        {
            if (minValue > maxValue)
            {
                throw new System.Exception(TextResources.StringTable.GetString(164));
            }
            uint shifted = checksumA ^ (checksumA << 11);
            checksumA = checksumB;
            checksumB = checksumC;
            checksumC = checksumD;
            // maxValue - minValue can overflow int. For example, min = -2,000,000,000 and max =
            // 2,000,000,000 give a difference of 4,000,000,000, which wraps to a negative range.
            int range = maxValue - minValue;
            if (range < 0)
            {
                // For an overflowed range, the full 32-bit output is scaled by twoToMinus32 and by
                // the long difference, so the span is not cut to 31 bits.
                return minValue + (int)(twoToMinus32 * (checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8))) * ((long)maxValue - (long)minValue));
            }
            // Normal case: the low 31 bits are scaled by twoToMinus31 and range, then added to
            // minValue.
            return minValue + (int)(twoToMinus31 * (int.MaxValue & (int)(checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8)))) * range);
        }
        /// <summary>
        /// Returns the low 31 bits of one step scaled by twoToMinus31. Unlike NextInt, no value is
        /// skipped.
        /// </summary>
        internal double NextDouble() //返回0-1
        {
            uint shifted = checksumA ^ (checksumA << 11);
            checksumA = checksumB;
            checksumB = checksumC;
            checksumC = checksumD;
            return twoToMinus31 * (int.MaxValue & (int)(checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8))));
        }
        /// <summary>
        /// Works on local copies of the four state words and writes them back at the end. Each step
        /// fills four bytes, lowest byte first.
        /// </summary>
        internal void FillRandomBytes(byte[] buffer) //random number generator
        {
            uint stateA = checksumA;
            uint stateB = checksumB;
            uint stateC = checksumC;
            uint stateD = checksumD;
            int index = 0;
            uint shifted;
            // Length - 3 lets the loop run only while at least four bytes remain. For a 10-byte
            // buffer the limit is 7, the loop fills bytes 0 to 7, and the tail fills bytes 8 and
            // 9.
            int limit = buffer.Length - 3;
            while (index < limit)
            {
                shifted = stateA ^ (stateA << 11);
                stateA = stateB;
                stateB = stateC;
                stateC = stateD;
                stateD = (stateD ^ (stateD >> 19)) ^ (shifted ^ (shifted >> 8));
                buffer[index++] = (byte)stateD;
                buffer[index++] = (byte)(stateD >> 8);
                buffer[index++] = (byte)(stateD >> 16);
                buffer[index++] = (byte)(stateD >> 24);
            }
            // For one to three leftover bytes, one extra step is drawn and only its low bytes are
            // used. An empty buffer skips both parts and leaves the state unchanged.
            if (index < buffer.Length)
            {
                shifted = stateA ^ (stateA << 11);
                stateA = stateB;
                stateB = stateC;
                stateC = stateD;
                stateD = (stateD ^ (stateD >> 19)) ^ (shifted ^ (shifted >> 8));
                buffer[index++] = (byte)stateD;
                if (index < buffer.Length)
                {
                    buffer[index++] = (byte)(stateD >> 8);
                    if (index < buffer.Length)
                    {
                        buffer[index++] = (byte)(stateD >> 16);
                        if (index < buffer.Length)
                        {
                            buffer[index] = (byte)(stateD >> 24);
                        }
                    }
                }
            }
            // Storing the locals back means the next draw continues after the last word used here.
            checksumA = stateA;
            checksumB = stateB;
            checksumC = stateC;
            checksumD = stateD;
        }
        /// <summary>
        /// Returns all 32 bits of one step, with no mask.
        /// </summary>
        internal uint NextUInt() //random number generator
        {
            uint shifted = checksumA ^ (checksumA << 11);
            checksumA = checksumB;
            checksumB = checksumC;
            checksumC = checksumD;
            return (checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8)));
        }
        /// <summary>
        /// Keeps the low 31 bits of one step. Unlike NextInt, this can return int.MaxValue.
        /// </summary>
        internal int NextNonNegativeInt() //random number generator
        {
            uint shifted = checksumA ^ (checksumA << 11);
            checksumA = checksumB;
            checksumB = checksumC;
            checksumC = checksumD;
            return int.MaxValue & (int)(checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8)));
        }
        /// <summary>
        /// Uses one 32-bit word for several bits. When bitMask is 1 a new word goes into checksumE
        /// and the mask resets to signBitMask. Each later call shifts the mask right by one and
        /// tests that bit. The result is true when the tested bit is zero.
        /// </summary>
        internal bool NextBool() //generate random bit ...
        {
            if (bitMask == 1u)
            {
                uint shifted = checksumA ^ (checksumA << 11);
                checksumA = checksumB;
                checksumB = checksumC;
                checksumC = checksumD;
                checksumE = (checksumD = (checksumD ^ (checksumD >> 19)) ^ (shifted ^ (shifted >> 8)));
                bitMask = signBitMask;
                return (checksumE & bitMask) == 0;
            }
            return (checksumE & (bitMask = bitMask >> 1)) == 0;
        }

        /// <summary>
        /// Timer handler. ToFileTimeUtc counts 100-nanosecond ticks, so 10,000,000 is one second.
        /// If the clock reads within one second of the last check, in either direction, the process
        /// is ended with code 1.
        /// </summary>
        private static void CheckClockRollback(Object sender, System.Timers.ElapsedEventArgs eventArgs)
        {
            if (System.Math.Abs(System.DateTime.Now.ToFileTimeUtc() - lastCheckTime.ToFileTimeUtc()) < 10000000L)
            {
                TerminateProcess(GetCurrentProcess(), 1);
            }
            // The stored time moves forward on each tick that does not end the process, so each
            // check compares against the tick before it.
            lastCheckTime = System.DateTime.Now;
        }

        /// <summary>
        /// Checks the lengths first, so a range that runs past either array returns false instead
        /// of throwing. In the nonce check, body needs at least 9 bytes to compare 8 bytes from
        /// offset 1.
        /// </summary>
        private static bool BytesMatchAt(byte[] first, byte[] second, int firstOffset, int secondOffset, int count)
        {
            if (firstOffset + count > first.Length || secondOffset + count > second.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (first[firstOffset + i] != second[secondOffset + i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Shared failure path for Rejected. The reminder only appears when AllowUpgradePrompt is
        /// set. Notifying the host always happens, and the process ends only when
        /// ShowActivationPrompt is set.
        /// </summary>
        private static void HandleRejectedLicense(MachineKeyLicenseProvider.LicenseDataLoader loader)
        {
            if (loader.AllowUpgradePrompt)
            {
                string message = loader.ReminderMessage;
                if (loader.ShowActivationPrompt) //shutdown the application
                {
                    if (MachineKeyLicenseProvider.IsFingerprinted)
                    {
                        // The shutdown timer starts after ErrorCode milliseconds and then repeats
                        // every 30 seconds. The static field keeps the timer reachable.
                        MachineKeyLicenseProvider.ReminderTimer.shutdownTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new MachineKeyLicenseProvider.ReminderTimer().OnShutdownTimer), null, MachineKeyLicenseProvider.ErrorCode, 30000);
                    }
                    // Disabling the main window stops input while the message is shown. Any
                    // failure is swallowed, for example when the process has no main window.
                    try { MachineKeyLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                    catch { }
                }
                MachineKeyLicenseProvider.ShowMessage(message);
            }

            LicenseHost.HostContext.NotifyLicenseFailure();
            if (loader.ShowActivationPrompt) //close the application
            {
                // Runs after the message and after the host notification, so both happen before
                // the process ends with exit code 1.
                try { MachineKeyLicenseProvider.TerminateProcess(MachineKeyLicenseProvider.GetCurrentProcess(), 1); }
                catch { }
            }
        }

        /// <summary>
        /// Mirrors HandleRejectedLicense for the Blocked status. The prompt depends on AllowExport,
        /// and the text shown is ClockErrorMessage.
        /// </summary>
        private static void HandleBlockedLicense(MachineKeyLicenseProvider.LicenseDataLoader loader)
        {
            if (loader.AllowExport)
            {
                string message = loader.ClockErrorMessage;
                if (loader.ShowActivationPrompt) //shutdown the application
                {
                    if (MachineKeyLicenseProvider.IsFingerprinted)
                    {

                        MachineKeyLicenseProvider.ReminderTimer.shutdownTimer = new System.Threading.Timer(new System.Threading.TimerCallback(new MachineKeyLicenseProvider.ReminderTimer().OnShutdownTimer), null, MachineKeyLicenseProvider.ErrorCode, 30000);
                    }

                    try { MachineKeyLicenseProvider.EnableWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, false); }
                    catch { }
                }
                ShowMessage(message);
            }

            LicenseHost.HostContext.NotifyLicenseFailure();
            if (loader.ShowActivationPrompt) //close the application
            {
                try { MachineKeyLicenseProvider.TerminateProcess(MachineKeyLicenseProvider.GetCurrentProcess(), 1); }
                catch { }
            }
        }

        /// <summary>
        /// Asks a license server for a license. A first reply byte of 1 means Blocked, and an empty
        /// reply means Rejected. Any other reply is decrypted and checked for a signature and the
        /// echoed nonce. Every failure, including exceptions, sets status, calls a handler unless
        /// silent, and returns false.
        /// </summary>
        internal static bool TryLoadLicense(byte[] key, byte[] iv, byte[] payload, MachineKeyLicenseProvider.LicenseDataLoader serverSettings, MachineKeyLicenseProvider.LicenseDataLoader loader, ref LicenseCodes.LicenseStatus status, bool silent)
        {
            try
            {
                System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
                byte[] nonce = new byte[8];
                random.GetBytes(nonce);
                ulong nonceValue = System.BitConverter.ToUInt64(nonce, 0);
                // The default fingerprint is the Unicode text from BuildMachineFingerprint. A
                // non-empty adapter string that differs from the literal it is compared with
                // replaces it.
                byte[] fingerprint = System.Text.Encoding.Unicode.GetBytes(BuildMachineFingerprint(true, true, true, true, true, true, true));
                string adapterInfo = QueryAdapterAddress();
                if (adapterInfo != null && adapterInfo.Length > 0)
                {
                    if (adapterInfo != "xXToAXnNNn")
                        fingerprint = System.Text.Encoding.Unicode.GetBytes(adapterInfo);
                }
                byte[] payloadLength = System.BitConverter.GetBytes(payload.Length);
                // Request layout: byte 0 is 0, bytes 1-8 the nonce, byte 9 the fingerprint length,
                // bytes 10-13 the payload length, then the fingerprint and the payload. With a
                // 40-byte fingerprint and a 100-byte payload, that is 154 bytes.
                byte[] request = new byte[14 + fingerprint.Length + payload.Length];
                request[0] = 0;
                System.Array.Copy(nonce, 0, request, 1, 8);
                // Convert.ToByte throws for a fingerprint longer than 255 bytes. The outer catch
                // turns that into Rejected.
                request[9] = System.Convert.ToByte(fingerprint.Length);
                System.Array.Copy(payloadLength, 0, request, 10, 4);
                System.Array.Copy(fingerprint, 0, request, 14, fingerprint.Length);
                System.Array.Copy(payload, 0, request, 14 + fingerprint.Length, payload.Length);


                byte[] response = null;
                string usedUrl = serverSettings.ServerUrl;
                // Several URLs are used only when a ';' appears after index 0. A string that
                // starts with ';' goes to the single-URL path as a whole.
                if (serverSettings.ServerUrl.IndexOf(";") > 0)
                {
                    string[] urls = serverSettings.ServerUrl.Split(';');
                    System.Exception lastError = null;
                    // Tries each trimmed URL in order and stops at the first non-empty reply.
                    // usedUrl remembers which server answered, so the heartbeat talks to that same
                    // server.
                    foreach (string url in urls)
                    {
                        try
                        {
                            string trimmedUrl = url.Trim();
                            MachineKeyLicenseProvider.LicenseServerClient client = new MachineKeyLicenseProvider.LicenseServerClient(trimmedUrl);
                            response = client.RequestLicense(request);
                            if (response != null && response.Length > 0)
                            {
                                usedUrl = trimmedUrl;
                                break;
                            }
                        }
                        catch (System.Exception error)
                        {
                            lastError = error;
                        }
                    }
                    // The last error is rethrown only when no URL gave a reply. If every server
                    // returned empty without throwing, the empty-reply check below reports
                    // Rejected.
                    if ((response == null || response.Length == 0) && lastError != null)
                    {
                        throw lastError;
                    }
                }
                else
                {
                    MachineKeyLicenseProvider.LicenseServerClient client = new MachineKeyLicenseProvider.LicenseServerClient(serverSettings.ServerUrl);
                    response = client.RequestLicense(request);
                }
                if (response != null && response.Length > 0 && response[0] == 1)
                {
                    status = LicenseCodes.LicenseStatus.Blocked;
                    if (!silent)
                    {
                        HandleBlockedLicense(loader);
                    }
                    return false;
                }
                if (response == null || response.Length == 0)
                {
                    status = LicenseCodes.LicenseStatus.Rejected;
                    if (!silent)
                    {
                        HandleRejectedLicense(loader);
                    }
                    return false;
                }
                byte[] decrypted = new byte[0];
                System.Security.Cryptography.SymmetricAlgorithm cipher = TextResources.StringTable.CreateAlgorithm();
                cipher.Mode = System.Security.Cryptography.CipherMode.CBC;
                // The reply is decrypted with the caller's key and IV in CBC mode. Bad padding or
                // a wrong key throws inside FlushFinalBlock and falls into the catch as Rejected.
                System.Security.Cryptography.ICryptoTransform decryptor = cipher.CreateDecryptor(key, iv);

                System.IO.MemoryStream outputStream = new System.IO.MemoryStream();
                System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(outputStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
                cryptoStream.Write(response, 0, response.Length);
                cryptoStream.FlushFinalBlock();
                decrypted = outputStream.ToArray();
                outputStream.Close();
                cryptoStream.Close();

                if (loader.VerifySignature(decrypted))
                {
                    System.IO.MemoryStream dataStream = new System.IO.MemoryStream(decrypted);
                    System.IO.BinaryReader reader = new System.IO.BinaryReader(dataStream);
                    dataStream.Position = 0;
                    // The decrypted data is an Int32 signature length, the signature, and then the
                    // body, which is everything that remains after the 4-byte length and the
                    // signature.
                    byte[] signature = reader.ReadBytes(reader.ReadInt32());
                    byte[] body = reader.ReadBytes((int)(dataStream.Length - 4 - signature.Length));
                    reader.Close();

                    // A body that starts with a nonzero byte, or an empty body, is reported as
                    // Blocked and not Rejected.
                    if (body.Length > 0 && body[0] == 0) //检验随机数是否为请求时随机数
                    {
                        // The server must echo the 8-byte nonce at body offset 1. A stale or
                        // replayed reply does not match and is rejected.
                        if (BytesMatchAt(nonce, body, 0, 1, 8))
                        {
                            // Body layout after the nonce: bytes 9-24 are the license Guid, 25-28
                            // an Int32 count, and 29-32 an Int32 interval in seconds. A shorter
                            // body throws and becomes Rejected.
                            byte[] guidBytes = new byte[16];
                            System.Array.Copy(body, 9, guidBytes, 0, guidBytes.Length);
                            System.Guid licenseId = new System.Guid(guidBytes);
                            int licenseCount = System.BitConverter.ToInt32(body, 25);
                            int intervalSeconds = System.BitConverter.ToInt32(body, 29);
                            // Only one HeartbeatSender is current. The old one stops pinging
                            // before it is replaced, so two timers never ping at once.
                            if (MachineKeyLicenseProvider.HeartbeatSender.Current != null)
                            {
                                MachineKeyLicenseProvider.HeartbeatSender.Current.StopPinging();
                            }
                            MachineKeyLicenseProvider.HeartbeatSender.Current = new MachineKeyLicenseProvider.HeartbeatSender(nonceValue, fingerprint, licenseId, licenseCount, usedUrl, intervalSeconds, loader);
                            // The timer's first call and its period are both intervalSeconds *
                            // 1000 ms. An interval of 30 gives a check every 30,000 ms.
                            MachineKeyLicenseProvider.HeartbeatSender.Current.pingTimer = new System.Threading.Timer(new System.Threading.TimerCallback(MachineKeyLicenseProvider.HeartbeatSender.Current.CheckTimeout), null, (intervalSeconds * 1000), (intervalSeconds * 1000));
                            return true;
                        }
                        status = LicenseCodes.LicenseStatus.Rejected;
                        if (!silent)
                        {
                            HandleRejectedLicense(loader);
                        }
                        return false;
                    }
                    else
                    {
                        status = LicenseCodes.LicenseStatus.Blocked;
                        if (!silent)
                        {
                            HandleBlockedLicense(loader);
                        }
                        return false;
                    }
                }
                status = LicenseCodes.LicenseStatus.Rejected;
                if (!silent)
                {
                    HandleRejectedLicense(loader);
                }
                return false;
            }
            catch (System.Exception)
            {
                status = LicenseCodes.LicenseStatus.Rejected;

                if (!silent)
                {
                    HandleRejectedLicense(loader);
                }
                return false;
            }
        }

        /// <summary>
        /// Pings all sessions with a boxed true flag as the process exits. Exceptions are swallowed
        /// so shutdown continues.
        /// </summary>
        private static void OnProcessExit(object sender, System.EventArgs eventArgs)
        {
            try
            {
                Object stopping = true;
                MachineKeyLicenseProvider.LicenseSession.PingAllSessions(stopping);
            }
            catch { }
        }

        /// <summary>
        /// Like TryLoadLicense, but it talks to FallbackUrl over a WCF net.tcp channel. The reply
        /// is checked by LicenseDataLoader.TryLoadLicense and not decrypted here. On success a
        /// LicenseSession is registered and its token is returned. sessionToken stays "" on every
        /// failure path.
        /// </summary>
        internal static bool TryActivateRemoteLicense(byte[] key, byte[] iv, MachineKeyLicenseProvider.LicenseDataLoader serverSettings, MachineKeyLicenseProvider.LicenseDataLoader loader, ref LicenseCodes.LicenseStatus status, bool silent, bool resetSessions, out string sessionToken, System.ServiceModel.SecurityMode securityMode, System.Net.NetworkCredential credential)
        {
            sessionToken = "";
            try
            {
                // isActivated makes sure the ProcessExit handler is added only once, however many
                // activations run.
                if (!MachineKeyLicenseProvider.isActivated)
                {
                    MachineKeyLicenseProvider.isActivated = true;
                    System.AppDomain.CurrentDomain.ProcessExit += new System.EventHandler(MachineKeyLicenseProvider.OnProcessExit);
                }


                System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create();
                byte[] nonce = new byte[8];
                random.GetBytes(nonce);
                ulong nonceValue = System.BitConverter.ToUInt64(nonce, 0);
                byte[] fingerprint = System.Text.Encoding.Unicode.GetBytes(BuildMachineFingerprint(true, true, true, true, true, true, true));
                string adapterInfo = QueryAdapterAddress();
                if (adapterInfo != null && adapterInfo.Length > 0)
                {
                    if (adapterInfo != "xXToAXnNNn")
                        fingerprint = System.Text.Encoding.Unicode.GetBytes(adapterInfo);
                }
                byte[] machineName = System.Text.Encoding.Unicode.GetBytes(Environment.MachineName);
                // Layout: byte 0 is 0, bytes 1-8 the nonce, byte 9 the fingerprint length, then
                // the fingerprint, a one-byte machine-name length, and the UTF-16 machine name. A
                // 40-byte fingerprint and a 16-byte name give 67 bytes. A length over 255 throws
                // and becomes Rejected.
                byte[] request = new byte[11 + fingerprint.Length + machineName.Length];
                request[0] = 0;
                System.Array.Copy(nonce, 0, request, 1, 8);
                request[9] = System.Convert.ToByte(fingerprint.Length);
                System.Array.Copy(fingerprint, 0, request, 10, fingerprint.Length);
                request[10 + fingerprint.Length] = System.Convert.ToByte(machineName.Length);
                System.Array.Copy(machineName, 0, request, 11 + fingerprint.Length, machineName.Length);

                System.ServiceModel.EndpointAddress address = new System.ServiceModel.EndpointAddress(new System.Uri(serverSettings.FallbackUrl));
                System.ServiceModel.NetTcpBinding binding = new System.ServiceModel.NetTcpBinding(securityMode);
                binding.MaxConnections = 4500;

                System.ServiceModel.ChannelFactory<ILicenseService> factory = new System.ServiceModel.ChannelFactory<ILicenseService>(binding, address);
                // Windows client credentials are set only when the caller supplies one. Otherwise
                // the factory keeps its default credentials.
                if (credential != null)
                {
                    factory.Credentials.Windows.ClientCredential = credential;
                }
                ILicenseService service = factory.CreateChannel();
                byte[] response = service.ActivateLicense(request);
                if (response != null && response.Length > 0 && response[0] == 1)
                {
                    status = LicenseCodes.LicenseStatus.Blocked;
                    if (!silent)
                    {
                        HandleBlockedLicense(loader);
                    }
                    return false;
                }
                if (response == null || response.Length == 0)
                {
                    status = LicenseCodes.LicenseStatus.Rejected;
                    if (!silent)
                    {
                        HandleRejectedLicense(loader);
                    }
                    return false;
                }

                byte[] data = response;
                // The raw reply must pass TryLoadLicense before the signature-length, signature
                // and body fields are read from it. It uses the same layout as the decrypted reply
                // in TryLoadLicense.
                if (MachineKeyLicenseProvider.LicenseDataLoader.TryLoadLicense(data))
                {
                    System.IO.MemoryStream dataStream = new System.IO.MemoryStream(data);
                    System.IO.BinaryReader reader = new System.IO.BinaryReader(dataStream);
                    dataStream.Position = 0;
                    byte[] signature = reader.ReadBytes(reader.ReadInt32());
                    byte[] body = reader.ReadBytes((int)(dataStream.Length - 4 - signature.Length));
                    reader.Close();
                    if (body.Length > 0 && body[0] == 0) //检验随机数是否为请求时随机数
                    {
                        if (BytesMatchAt(nonce, body, 0, 1, 8))
                        {
                            byte[] guidBytes = new byte[16];
                            System.Array.Copy(body, 9, guidBytes, 0, guidBytes.Length);
                            System.Guid licenseId = new System.Guid(guidBytes);
                            int licenseCount = System.BitConverter.ToInt32(body, 25);
                            int intervalSeconds = System.BitConverter.ToInt32(body, 29);
                            // With resetSessions set, every registered session is disposed before
                            // the new one is added.
                            if (resetSessions)
                            {
                                MachineKeyLicenseProvider.LicenseSession.DisposeAll();
                            }
                            MachineKeyLicenseProvider.LicenseSession session = new MachineKeyLicenseProvider.LicenseSession(nonceValue, fingerprint, licenseId, licenseCount, serverSettings.FallbackUrl, intervalSeconds, loader, service, factory);
                            session.serviceAddress = serverSettings.FallbackUrl;
                            // The session gets its own binding built with the same security mode
                            // and connection limit, along with the address and credential.
                            session.binding = new System.ServiceModel.NetTcpBinding(securityMode);
                            session.binding.MaxConnections = 4500;
                            session.credentials = credential;

                            // The session is registered under its token before the ping timer
                            // starts, so it can be found by that token from the first ping.
                            MachineKeyLicenseProvider.LicenseSession.RegisterSession(session.sessionToken, session);
                            session.heartbeatTimer = new System.Threading.Timer(new System.Threading.TimerCallback(session.Ping), null, (intervalSeconds * 1000), (intervalSeconds * 1000));
                            sessionToken = session.sessionToken;
                            return true;
                        }
                        status = LicenseCodes.LicenseStatus.Rejected;
                        if (!silent)
                        {
                            HandleRejectedLicense(loader);
                        }
                        return false;
                    }
                    else
                    {
                        status = LicenseCodes.LicenseStatus.Blocked;
                        if (!silent)
                        {
                            HandleBlockedLicense(loader);
                        }
                        return false;
                    }
                }
                status = LicenseCodes.LicenseStatus.Rejected;
                if (!silent)
                {
                    HandleRejectedLicense(loader);
                }
                return false;
            }
            catch (System.Exception)
            {
                status = LicenseCodes.LicenseStatus.Rejected;
                if (!silent)
                {
                    HandleRejectedLicense(loader);
                }
                return false;
            }
        }

        /// <summary>
        /// BackgroundWorker handler that always forces a full refresh.
        /// </summary>
        private static void OnWorkerDoWork(object sender, System.ComponentModel.DoWorkEventArgs eventArgs)
        {
            CheckLicense(true);
        }

        /// <summary>
        /// Runs fully only on the first call or when forced. isValidated is set before the work, so
        /// a later unforced call returns at once even if this run failed.
        /// </summary>
        internal static void CheckLicense(bool forceRefresh)
        {
            if (!MachineKeyLicenseProvider.isValidated || forceRefresh)
            {
                MachineKeyLicenseProvider.isValidated = true;
                string licenseKey = "";
                bool hasStoredData = false;
                MachineKeyLicenseProvider.LicenseData licenseData = null;
                try
                {
                    licenseKey = MachineKeyLicenseProvider.GenerateLicenseKey(false);
                    Licensing.MachineKeyLicenseProvider.ReadRegistryEntries(ref licenseData, null, licenseKey);
                    // Each reader gets the same licenseData by reference, in a fixed order:
                    // registry, assembly and drives, then the common data file.
                    Licensing.MachineKeyLicenseProvider.LoadFromAssemblyAndDrives(ref licenseData, typeof(Licensing.MachineKeyLicenseProvider), licenseKey);
                    Licensing.MachineKeyLicenseProvider.ReadCommonDataFile(ref licenseData, null, licenseKey);
                    if (!forceRefresh && licenseData != null && licenseData.Email != null && licenseData.Email.Length > 0)
                    {
                        // Stored Email holds host, user and machine fingerprints separated by
                        // backslashes, and Notes holds the base64 of the UTF-16 hardware serial.
                        // Fewer than three parts throws, the empty catch swallows it, and
                        // hasStoredData stays false, so the values are rebuilt.
                        string[] parts = licenseData.Email.Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
                        hostFingerprint = parts[0].Trim();
                        userFingerprint = parts[1].Trim();
                        machineFingerprint = parts[2].Trim();
                        hardwareSerial = System.Text.Encoding.Unicode.GetString(System.Convert.FromBase64String(licenseData.Notes));
                        hasStoredData = true;
                    }
                }
                catch { }

                // A match with validationToken throws away the stored values and forces the
                // fingerprints to be rebuilt.
                if (MachineKeyLicenseProvider.GetValidationToken() == validationToken)
                {
                    hasStoredData = false;
                }
                if (!hasStoredData)
                {
                    // The fingerprints are rebuilt with the last flag false. The request builders
                    // above pass true.
                    hostFingerprint = MachineKeyLicenseProvider.BuildHostFingerprint(true, true, true, true, true, true, false);
                    userFingerprint = MachineKeyLicenseProvider.BuildUserFingerprint(true, true, true, true, true, true, false);
                    machineFingerprint = Licensing.MachineKeyLicenseProvider.BuildMachineFingerprint(true, true, true, true, true, true, false);
                    // hardwareSerial is taken from cachedSystemId, then cachedDiskSerial, then
                    // cachedSerialNumber. When all three are empty it keeps its earlier value.
                    if (MachineKeyLicenseProvider.cachedSystemId != null && MachineKeyLicenseProvider.cachedSystemId.Length > 0)
                    {
                        MachineKeyLicenseProvider.hardwareSerial = MachineKeyLicenseProvider.cachedSystemId;
                    }
                    else if (MachineKeyLicenseProvider.cachedDiskSerial != null && MachineKeyLicenseProvider.cachedDiskSerial.Length > 0)
                    {
                        MachineKeyLicenseProvider.hardwareSerial = MachineKeyLicenseProvider.cachedDiskSerial;
                    }
                    else if (MachineKeyLicenseProvider.cachedSerialNumber != null && MachineKeyLicenseProvider.cachedSerialNumber.Length > 0)
                    {
                        MachineKeyLicenseProvider.hardwareSerial = MachineKeyLicenseProvider.cachedSerialNumber;
                    }
                    if (licenseData == null)
                    {
                        licenseData = new MachineKeyLicenseProvider.LicenseData();
                    }
                    licenseData.Email = MachineKeyLicenseProvider.hostFingerprint + "\\" + MachineKeyLicenseProvider.userFingerprint + "\\" + MachineKeyLicenseProvider.machineFingerprint;
                    licenseData.Notes = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(MachineKeyLicenseProvider.hardwareSerial));
                    Licensing.MachineKeyLicenseProvider.SaveAllLocations(ref licenseData, typeof(Licensing.MachineKeyLicenseProvider), false, licenseKey);
                }

                bool lockTaken = false;
                try
                {
                    // Monitor.Enter with lockTaken lets the finally block release the lock only if
                    // it was actually taken, even when Enter is interrupted.
                    System.Threading.Monitor.Enter(MachineKeyLicenseProvider.cacheLock, ref lockTaken);
                    if (!forceRefresh)
                    {
                        // The 500 ms timer starts only on a non-forced run that found stored data,
                        // and only once because of isReleaseTimerStarted. The static field keeps the timer
                        // from being collected.
                        if (hasStoredData)//only when serial number is valid,timer will start
                        {
                            if (!MachineKeyLicenseProvider.isReleaseTimerStarted)
                            {
                                MachineKeyLicenseProvider.isReleaseTimerStarted = true;
                                MachineKeyLicenseProvider.Heartbeat.ReleaseTimer = new System.Threading.Timer(new System.Threading.TimerCallback(MachineKeyLicenseProvider.Heartbeat.OnTimerTick), null, 500, 500);
                                // Subscribed together with the timer and under the same once-only
                                // flag, so the Exiting handler is added a single time.
                                LicenseHost.HostContext.Exiting += new LicenseHost.HostContext.ExitingHandler(MachineKeyLicenseProvider.DetachCheckHandler);
                            }
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(MachineKeyLicenseProvider.cacheLock);
                    }
                }
            }
        }

        /// <summary>
        /// isExiting makes the unsubscribe happen only once. Removing through a new delegate works
        /// because delegates compare equal by method and target.
        /// </summary>
        private static void DetachCheckHandler()
        {
            if (!MachineKeyLicenseProvider.isExiting)
            {
                MachineKeyLicenseProvider.isExiting = true;
                try { LicenseHost.HostContext.Exiting -= new LicenseHost.HostContext.ExitingHandler(DetachCheckHandler); }
                catch { }
            }
        }

    }
}
