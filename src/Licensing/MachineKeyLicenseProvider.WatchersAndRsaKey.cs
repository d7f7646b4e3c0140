/*
 * Enforces license limits through timer callbacks and supplies a small RSA implementation for
 * checking license signatures. Three watchers (calendar expiry, days of use and run count) take
 * the shared SyncRoot lock, update and persist LicenseData through SaveAllLocations, and compare
 * it with a limit from LicenseDataLoader. Once a limit is passed and the attempt counter allows
 * it, a watcher sets an expired status on the current host context, saves license data for HDD or
 * ExternalAssembly mode, disposes its timer, may show a message with tokens filled in, and shuts
 * the host down. LicenseKeyData holds RSA key parts as LicensePart integers and checks block type
 * 1 padded signatures with them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace Licensing
{
	internal partial class MachineKeyLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// The attribute ties this nested class to MachineKeyLicenseProvider as its license
		/// provider.
		/// </summary>
		[LicenseProvider(typeof(MachineKeyLicenseProvider))]
		private class LicenseValidator
		{
			private void Validate()
			{
				// LicenseManager.Validate throws a LicenseException when no valid license can be
				// granted for the given type.
				LicenseManager.Validate(typeof(MachineKeyLicenseProvider));
			}
		}

		internal partial class ExpiryWatcher
		{
			/// <summary>
			/// Timer callback; state is ignored, and every other input comes from the watcher's
			/// fields.
			/// </summary>
			internal void CheckExpiry(object state)
			{
				string message;
				bool lockTaken = false;
				object lockObject = default(object);
				try
				{
					// The Enter overload with a ref flag lets the finally block release the lock
					// only when it was actually taken, even if Enter itself throws.
					Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
					// When the clock is at or past the stored IssuedDate, the stored date moves up
					// to now and is saved, so IssuedDate keeps the latest time this check has
					// seen.
					if (DateTime.Compare(DateTime.Now, context.IssuedDate) >= 0)
					{
						context.IssuedDate = DateTime.Now;
						MachineKeyLicenseProvider.SaveAllLocations(ref context, targetType, true, null);
					}
					// Expiry is judged against the stored IssuedDate, not the live clock.
					if (context.IssuedDate >= settings.NextCheckDate)
					{
						// isActive makes the attempt count rise at most once per watcher instance,
						// however many ticks follow.
						if (!isActive)
						{
							counter.attemptCount++;
							isActive = true;
						}
						// With CheckSystemClock, action waits until attemptCount reaches
						// maxAttempts (for example 1 of 3 does nothing, 3 of 3 acts); without it,
						// any recorded attempt is enough.
						if ((settings.CheckSystemClock && counter.maxAttempts <= counter.attemptCount) || (!settings.CheckSystemClock && counter.attemptCount > 0))
						{
							// Any exception in the expiry handling is swallowed, so the callback
							// never throws on the timer thread, where an unhandled exception would
							// end the process.
							try
							{
								if (settings != null && settings.IsSubscription) {
									LicenseHost.HostContext.Current().SetStatus(LicenseCodes.LicenseStatus.SubscriptionExpired);
								} else {
									LicenseHost.HostContext.Current().SetStatus(LicenseCodes.LicenseStatus.Expired);
								}
								// Only the two persistence modes tested here get the updated
								// license data written back.
								if (LicenseHost.HostContext.Current().GetConnectionMode() == ConnectionModel.ConnectionMode.HDD) {
									LicenseHost.HostContext.Current().SaveToDisk(LicenseHost.HostContext.Current().GetLicenseData());
								}
								if (LicenseHost.HostContext.Current().GetConnectionMode() == ConnectionModel.ConnectionMode.ExternalAssembly) {
									LicenseHost.HostContext.Current().SaveToAssembly(LicenseHost.HostContext.Current().GetLicenseData());
								}
								// Disposing the timer stops further ticks before the message and
								// shutdown.
								refreshTimer.Dispose();
								if (settings.AllowLanActivation)
								{
									// Show expired
									message = settings.ExpiredMessage;
									// ExpiredMessage is a template; the expiry and current date
									// tokens are replaced with formatted dates.
									message = message.Replace(ConfigKeys.ExpiryDateToken, settings.NextCheckDate.ToString());
									message = message.Replace(ConfigKeys.CurrentDateToken, DateTime.Now.ToString());
									if (settings.ShowActivationPrompt)
									{
										if (IsFingerprinted)
										{
											// The shutdown timer first fires after ErrorCode
											// milliseconds and then every 30 seconds.
											ReminderTimer.shutdownTimer = new Timer(new TimerCallback(new ReminderTimer().OnShutdownTimer), null, MachineKeyLicenseProvider.ErrorCode, 30000);
										}
										try
										{
											// Disabling the main window blocks input while the
											// message is shown; a failure here is ignored.
											EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
										} catch {
										}
									}
									ShowMessage(message);
								}
								// Exit
								LicenseHost.HostContext.Shutdown();
								if (settings.ShowActivationPrompt) {
									try {
										// With the activation prompt enabled, the process is also
										// ended with exit code 1 after the host shutdown.
										TerminateProcess(GetCurrentProcess(), 1);
									} catch {
									}
									return;
								}
							} catch {
							}
						}
					}
				} finally {
					if (lockTaken)
					{
						Monitor.Exit(lockObject);
					}
				}
			}
		}

		/// <summary>
		/// Counts whole days of use and expires the license once the count passes GraceDays.
		/// </summary>
		internal class UsageWatcher
		{
			/// <summary>
			/// Static reference to the current watcher; Stop sets it back to null.
			/// </summary>
			internal static UsageWatcher instance;

			internal Timer timer;

			private LicenseDataLoader settings;

			private LicenseData data;

			internal AttemptCounter counter;

			private bool isActive;

			private Type targetType;

			private byte[] keyData;

			private byte[] signatureData;

			public UsageWatcher(LicenseDataLoader settings, LicenseData data, Type targetType, byte[] keyData, byte[] signatureData)
			{
				this.keyData = new byte[0];
				this.signatureData = new byte[0];
				this.settings = settings;
				this.data = data;
				this.targetType = targetType;
				this.keyData = keyData;
				this.signatureData = signatureData;
			}

			/// <summary>
			/// Disposes the timer if one was created and clears the static instance.
			/// </summary>
			public void Stop()
			{
				if (timer != null)
				{
					timer.Dispose();
				}
				instance = null;
			}

			/// <summary>
			/// Timer callback that adds elapsed days to ClientCount, persists the result, then
			/// applies the same attempt-counter rule as the expiry check.
			/// </summary>
			internal void CheckUsage(object state)
			{
				int previousCount;
				DateTime now;
				int remaining;
				string message;
				bool lockTaken = false;
				object lockObject = default(object);
				try
				{
					Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
					previousCount = data.ClientCount;
					// The condition holds whenever at least one whole day has passed since
					// LastCheckDate in either direction, because Days truncates toward zero.
					if (previousCount != data.ClientCount + Math.Abs(DateTime.Now.Subtract(data.LastCheckDate).Days))
					{
						DateTime current = DateTime.Now;
						// Days are added only when the clock moved forward: LastCheckDate 3 days
						// ago with ClientCount 5 gives 8; if the clock went back 2 days the count
						// stays 5, but LastCheckDate is still reset to now.
						if (current.CompareTo(data.LastCheckDate) > 0)
						{
							data.ClientCount +=  Math.Abs(DateTime.Now.Subtract(data.LastCheckDate).Days);
						}
						now = DateTime.Now;
						data.LastCheckDate = now;
						// Saved days
						LicenseHost.HostContext.Current().SetUsedDays(data.ClientCount);
						MachineKeyLicenseProvider.SaveAllLocations(ref data, targetType, true, null);
					}
					// The limit is exceeded only strictly: GraceDays 30 expires at ClientCount 31.
					if (data.ClientCount > settings.GraceDays)
					{
						if (!isActive)
						{
							counter.attemptCount++;
							isActive = true;
						}
						if ((settings.CheckSystemClock && counter.maxAttempts <= counter.attemptCount) || (!settings.CheckSystemClock && counter.attemptCount > 0))
						{
							try {
								if (settings != null && settings.IsSubscription) {
									LicenseHost.HostContext.Current().SetStatus(LicenseCodes.LicenseStatus.SubscriptionExpired);
								} else {
									LicenseHost.HostContext.Current().SetStatus(LicenseCodes.LicenseStatus.Expired);
								}
								if (LicenseHost.HostContext.Current().GetConnectionMode() == ConnectionModel.ConnectionMode.HDD) {
									LicenseHost.HostContext.Current().SaveToDisk(LicenseHost.HostContext.Current().GetLicenseData());
								}
								if (LicenseHost.HostContext.Current().GetConnectionMode() == ConnectionModel.ConnectionMode.ExternalAssembly) {
									LicenseHost.HostContext.Current().SaveToAssembly(LicenseHost.HostContext.Current().GetLicenseData());
								}
								timer.Dispose();
								if (settings.AllowSeatSharing)
								{
									// The remaining count is clamped at zero, so GraceDays 30 with
									// ClientCount 31 shows 0 rather than -1.
									remaining = settings.GraceDays - data.ClientCount;
									if (remaining < 0)
									{
										remaining = 0;
									}
									message = settings.ValidMessage;
									message = message.Replace(ConfigKeys.UsedDaysToken, data.ClientCount.ToString());
									message = message.Replace(ConfigKeys.GraceDaysToken, settings.GraceDays.ToString());
									message = message.Replace(ConfigKeys.RemainingDaysToken, remaining.ToString());
									if (settings.ShowActivationPrompt)
									{
										if (IsFingerprinted)
										{
											ReminderTimer.shutdownTimer = new Timer(new TimerCallback(new ReminderTimer().OnShutdownTimer), null, MachineKeyLicenseProvider.ErrorCode, 30000);
										}
										try
										{
											EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
										} catch {
										}
									}
									ShowMessage(message);
								}
								// Exit
								LicenseHost.HostContext.Shutdown();
								if (settings.ShowActivationPrompt) {
									try {
										TerminateProcess(GetCurrentProcess(), 1);
									} catch {
									}
									return;
								}
							} catch {
							}
						}
					}
				} finally {
					if (lockTaken)
					{
						Monitor.Exit(lockObject);
					}
				}
			}
		}

		/// <summary>
		/// Counts runs in data.MinorVersion and expires the license when the count reaches
		/// settings.CacheMinutes.
		/// </summary>
		internal class RunCountWatcher
		{
			internal static RunCountWatcher instance;

			internal Timer timer;

			private LicenseDataLoader settings;

			private LicenseData data;

			internal AttemptCounter counter;

			private bool isActive;

			private Type targetType;

			private byte[] keyData;

			private byte[] signatureData;

			public void Stop()
			{
				if (timer != null)
				{
					timer.Dispose();
				}
				instance = null;
			}

			public RunCountWatcher(LicenseDataLoader settings, LicenseData data, Type targetType, byte[] keyData, byte[] signatureData)
			{
				this.keyData = new byte[0];
				this.signatureData = new byte[0];
				this.settings = settings;
				this.data = data;
				this.targetType = targetType;
				this.keyData = keyData;
				this.signatureData = signatureData;
			}

			/// <summary>
			/// Unlike the other two callbacks, this one has no catch around the expiry handling, so
			/// exceptions there leave the method after the lock is released.
			/// </summary>
			internal void CheckRunCount(object state)
			{
				int remaining;
				string message;
				bool lockTaken = false;
				object lockObject = default(object);
				try
				{
					Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
					// The count is raised, published and saved on every call, before the limit is
					// checked.
					data.MinorVersion++;
					LicenseHost.HostContext.Current().SetRunCount(data.MinorVersion);
					MachineKeyLicenseProvider.SaveAllLocations(ref data, targetType, true, null);
					// The limit is inclusive: with CacheMinutes 10, the call that raises
					// MinorVersion from 9 to 10 triggers expiry.
					if (data.MinorVersion >= settings.CacheMinutes)
					{
						if (!isActive)
						{
							counter.attemptCount++;
							isActive = true;
						}
						if ((settings.CheckSystemClock && counter.maxAttempts <= counter.attemptCount) || (!settings.CheckSystemClock && counter.attemptCount > 0))
						{
							if (settings != null && settings.IsSubscription) {
								LicenseHost.HostContext.Current().SetStatus(LicenseCodes.LicenseStatus.SubscriptionExpired);
							} else {
								LicenseHost.HostContext.Current().SetStatus(LicenseCodes.LicenseStatus.Expired);
							}
							if (LicenseHost.HostContext.Current().GetConnectionMode() == ConnectionModel.ConnectionMode.HDD) {
								LicenseHost.HostContext.Current().SaveToDisk(LicenseHost.HostContext.Current().GetLicenseData());
							}
							if (LicenseHost.HostContext.Current().GetConnectionMode() == ConnectionModel.ConnectionMode.ExternalAssembly) {
								LicenseHost.HostContext.Current().SaveToAssembly(LicenseHost.HostContext.Current().GetLicenseData());
							}
							timer.Dispose();
							if (settings.AllowRenewalReminder)
							{
								remaining = settings.CacheMinutes - data.MinorVersion;
								if (remaining < 0)
								{
									remaining = 0;
								}
								message = settings.TransferMessage;
								message = message.Replace(ConfigKeys.RunCountToken, data.MinorVersion.ToString());
								message = message.Replace(ConfigKeys.MaxRunsToken, settings.CacheMinutes.ToString());
								message = message.Replace(ConfigKeys.RemainingRunsToken, remaining.ToString());
								if (settings.ShowActivationPrompt)
								{
									if (IsFingerprinted)
									{
										ReminderTimer.shutdownTimer = new Timer(new TimerCallback(new ReminderTimer().OnShutdownTimer), null, MachineKeyLicenseProvider.ErrorCode, 30000);
									}
									try
									{
										EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
									}
									catch
									{
									}
								}
								ShowMessage(message);
							}
							// Exit
							LicenseHost.HostContext.Shutdown();
							// After the process is terminated there is no return, since nothing
							// follows in this method.
							if (settings.ShowActivationPrompt)
							{
								try
								{
									TerminateProcess(GetCurrentProcess(), 1);
								}
								catch
								{
								}
							}
						}
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(lockObject);
					}
				}
			}
		}

		/// <summary>
		/// A minimal License that only carries the key string passed to the constructor, plus an
		/// owner and a free state field.
		/// </summary>
		internal class LicenseSerializer : License
		{
			private object owner;

			private string licenseKey;

			internal object state;

			public override string LicenseKey => licenseKey;

			public LicenseSerializer(object owner, string licenseKey)
			{
				this.owner = owner;
				this.licenseKey = licenseKey;
			}

			/// <summary>
			/// Holds no resources, so disposing does nothing.
			/// </summary>
			public override void Dispose()
			{
			}
		}

		internal partial class LicenseKeyData : RSA
		{
			/// <summary>
			/// Block type values from PKCS#1 v1.5 padding; type 1 is the 00 01 signature layout
			/// that VerifySignature checks.
			/// </summary>
			private const int SignatureBlockType = 1;

			private const int EncryptionBlockType = 2;

			/// <summary>
			/// Expected DigestInfo bytes compared with the 18 bytes that precede the hash in a
			/// padded signature block.
			/// </summary>
			internal static byte[] DigestInfoPrefix;

			/// <summary>
			/// Key length in bytes; every raw input and output block must be exactly this long.
			/// </summary>
			internal int keySizeBytes;

			internal LicensePart modulus;

			internal LicensePart exponent;

			internal LicensePart p;

			internal LicensePart q;

			internal LicensePart dp;

			internal LicensePart dq;

			internal LicensePart inverseQ;

			internal LicensePart d;

			/// <summary>
			/// The default of 256 bytes matches a 2048-bit key.
			/// </summary>
			public LicenseKeyData()
			{
				keySizeBytes = 256;
			}

			/// <summary>
			/// The key size is given in bits, so 1024 becomes 128 bytes.
			/// </summary>
			public LicenseKeyData(int keySize)
			{
				keySizeBytes = keySize / 8;
			}

			/// <summary>
			/// Rebuilds the key from XML, clearing every part first so parts absent from the XML
			/// remain null.
			/// </summary>
			public override void FromXmlString(string xml)
			{
				StringReader stringReader = new StringReader(xml);
				XmlTextReader reader = new XmlTextReader(stringReader);
				// A null resolver stops the reader from fetching external entities or DTDs.
				reader.XmlResolver = null;
				XmlNodeType nodeType;
				string name;
				LicensePart none = null;
				d = null;
				modulus = (exponent = (p = (q = (dp = (dq = (inverseQ = none))))));
				while (true)
				{
					nodeType = reader.MoveToContent();
					if (nodeType == XmlNodeType.None)
					{
						return;
					}
					if (nodeType == XmlNodeType.EndElement)
					{
						reader.ReadEndElement();
						continue;
					}
					// Text or other content at element level is rejected with an
					// ArgumentException.
					if (nodeType != XmlNodeType.Element)
					{
						throw new ArgumentException();
					}
					name = reader.Name;
					// Each known element name is tried in turn and the chain stops at the first
					// ReadParameter that returns true; an element that matches none has its text
					// read and discarded.
					if (!ReadParameter(reader, name, TextResources.StringTable.GetString(9224), ref modulus) && !ReadParameter(reader, name, TextResources.StringTable.GetString(9242), ref exponent) && !ReadParameter(reader, name, TextResources.StringTable.GetString(9262), ref p) && !ReadParameter(reader, name, TextResources.StringTable.GetString(9268), ref q) && !ReadParameter(reader, name, TextResources.StringTable.GetString(9274), ref dp) && !ReadParameter(reader, name, TextResources.StringTable.GetString(9282), ref dq) && !ReadParameter(reader, name, TextResources.StringTable.GetString(9290), ref inverseQ) && !ReadParameter(reader, name, TextResources.StringTable.GetString(4128), ref d))
					{
						reader.ReadString();
					}
				}
			}

			/// <summary>
			/// Modulus and exponent are always wrapped; each private part becomes null when its
			/// array is null, which leaves a public-only key.
			/// </summary>
			public override void ImportParameters(RSAParameters parameters)
			{
				modulus = new LicensePart(parameters.Modulus);
				exponent = new LicensePart(parameters.Exponent);
				p = (!object.ReferenceEquals(parameters.P, null)) ? new LicensePart(parameters.P) : null;
				q = (!object.ReferenceEquals(parameters.Q, null)) ? new LicensePart(parameters.Q) : null;
				dp = (!object.ReferenceEquals(parameters.DP, null)) ? new LicensePart(parameters.DP) : null;
				dq = (!object.ReferenceEquals(parameters.DQ, null)) ? new LicensePart(parameters.DQ) : null;
				inverseQ = (!object.ReferenceEquals(parameters.InverseQ, null)) ? new LicensePart(parameters.InverseQ) : null;
				d = (!object.ReferenceEquals(parameters.D, null)) ? new LicensePart(parameters.D) : null;
			}

			/// <summary>
			/// Private parts are exported only on request and are read from the stored LicensePart
			/// values.
			/// </summary>
			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				RSAParameters parameters = default(RSAParameters);
				parameters.Modulus = modulus.ToByteArray();
				parameters.Exponent = exponent.ToByteArray();
				if (includePrivateParameters)
				{
					parameters.P = p.ToByteArray();
					parameters.Q = q.ToByteArray();
					parameters.DP = dp.ToByteArray();
					parameters.DQ = dq.ToByteArray();
					parameters.InverseQ = inverseQ.ToByteArray();
					parameters.D = d.ToByteArray();
				}
				return parameters;
			}

			/// <summary>
			/// Raw public-key operation, value to the power of the exponent mod the modulus, with
			/// no padding added or removed.
			/// </summary>
			public byte[] EncryptRaw(byte[] data)
			{
				if (data.Length != keySizeBytes)
				{
					throw new ArgumentException(TextResources.StringTable.GetString(9310));
				}
				if (object.ReferenceEquals(modulus, null))
				{
					throw new ArgumentException(TextResources.StringTable.GetString(9382));
				}
				LicensePart value = new LicensePart(data);
				// Inputs at or above the modulus are rejected because they cannot be represented
				// modulo it.
				if (value >= modulus)
				{
					throw new ArgumentException(TextResources.StringTable.GetString(9408));
				}
				value = value.ModPow(exponent, modulus);
				byte[] result = value.ToByteArray();
				// The result is passed through FitToLength with keySizeBytes, so callers get a
				// block of key length.
				return FitToLength(result, keySizeBytes);
			}

			/// <summary>
			/// Raw private-key operation using d directly, without the CRT parts p, q, dp, dq and
			/// inverseQ.
			/// </summary>
			public byte[] DecryptRaw(byte[] data)
			{
				if (data.Length != keySizeBytes)
				{
					throw new ArgumentException(TextResources.StringTable.GetString(9310));
				}
				if (object.ReferenceEquals(d, null))
				{
					throw new ArgumentException(TextResources.StringTable.GetString(9454));
				}
				LicensePart value = new LicensePart(data);
				if (value >= modulus)
				{
					throw new ArgumentException(TextResources.StringTable.GetString(9408));
				}
				value = value.ModPow(d, modulus);
				byte[] result = value.ToByteArray();
				return FitToLength(result, keySizeBytes);
			}

			/// <summary>
			/// Checks a PKCS#1 v1.5 type 1 signature: 00 01, a run of FF bytes, a 00 separator,
			/// then an 18-byte prefix and a 16-byte hash.
			/// </summary>
			public bool VerifySignature(byte[] hash, byte[] signature)
			{
				// A signature of the wrong length returns false instead of letting EncryptRaw
				// throw.
				int length = signature.Length;
				if (length != keySizeBytes)
				{
					return false;
				}
				// Applying the public exponent recovers the padded block that was signed.
				byte[] block = EncryptRaw(signature);
				if (block[0] != 0 || block[1] != 1)
				{
					return false;
				}
				// Scanning starts after the 00 01 header; a separator in the last byte is never
				// accepted, because i stops before end - 1.
				for (int end = block.Length, i = 2; i < end - 1; i++)
				{
					byte value = block[i];
					if (value == 0)
					{
						i++;
						int remaining = end - i;
						// Exactly 34 bytes must follow the separator, 18 of prefix and 16 of hash;
						// with a 256-byte key the separator sits at index 221 after 219 FF bytes.
						if (remaining != 34)
						{
							return false;
						}
						// The byte at offset 13 after the separator must be 5; it is zeroed before
						// the prefix comparison, so that position is matched as zero.
						if (block[i + 13] != 5)
						{
							return false;
						}
						block[i + 13] = 0;
						if (!BytesEqual(block, i, DigestInfoPrefix, 0, 18))
						{
							return false;
						}
						// The final 16 bytes must equal the supplied hash.
						return BytesEqual(block, i + 18, hash, 0, 16);
					}
					// Any padding byte other than FF or 00 ends the scan and the signature is
					// rejected.
					if (value != byte.MaxValue)
					{
						break;
					}
				}
				return false;
			}
		}
	}
}
