using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using LicenseCodes;
using LicenseHost;
using Xunit;
using Provider = Licensing.MachineKeyLicenseProvider;

// The check keeps its state in statics (the current licence, the Exiting event), so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Licensing.Tests
{
	public class LicenseCheckTests
	{
		[LicenseProvider(typeof(MachineKeyLicenseProvider))]
		private class ProtectedComponent
		{
		}

		[Fact]
		public void ValidateRefusesWithoutLicenceEveryTime()
		{
			Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedComponent)));
			Assert.Equal(LicenseStatus.Invalid, LicenseAccess.LicenseAccessor.GetLicenseType());
			// A refusal that threw must not leave the check marked as running, or the next call
			// would get the placeholder licence.
			Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedComponent)));
		}

		[Fact]
		public void LicenseInfoOfUnsignedBytesThrows()
		{
			// A leading Int32 of 8 followed by zeros. The constructor must reject these bytes with
			// ArgumentException.
			byte[] bytes = new byte[40];
			BitConverter.GetBytes(8).CopyTo(bytes, 0);
			Assert.Throws<ArgumentException>(() => new LicenseState.LicenseInfo(bytes));
		}

		[Fact]
		public void SignedBodySetsTypedFieldsAndCachesOtherNames()
		{
			// Layout: an Int32 length of 3, those 3 bytes, then a UTF-16 body of name|value pairs.
			MemoryStream blob = new MemoryStream();
			blob.Write(BitConverter.GetBytes(3), 0, 4);
			blob.Write(new byte[] { 7, 7, 7 }, 0, 3);
			byte[] body = Encoding.Unicode.GetBytes("ServerUrl|http://localhost/x|MaxRetries|7|FloatingLicense|True|NextCheckDate|01/02/2030 03:04:00|Edition|Pro|Dangling");
			blob.Write(body, 0, body.Length);
			Provider.LicenseDataLoader loader = new Provider.LicenseDataLoader();

			loader.ReadSignedBody(blob.ToArray());

			// Known names set typed properties and other pairs land in ValueCache. A final name
			// with no value is dropped. The date is read month first, so 01/02/2030 is 2 January.
			Assert.Equal("http://localhost/x", loader.ServerUrl);
			Assert.Equal(7, loader.MaxRetries);
			Assert.True(loader.FloatingLicense);
			Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 0), loader.NextCheckDate);
			Assert.Equal("Pro", loader.ValueCache["Edition"]);
			Assert.False(loader.ValueCache.ContainsKey("Dangling"));
		}

		[Fact]
		public void TrialFileShorterThanItsLengthFailsToRead()
		{
			// sysfs gives each file a length of 4096 bytes but fewer bytes to read.
			System.Threading.Tasks.Task<byte[]> read = System.Threading.Tasks.Task.Run(() => Provider.ReadAllFileBytes("/sys/kernel/uevent_seqnum"));
			// The 5000 ms wait keeps a hanging read from blocking the run; the failure must arrive
			// as EndOfStreamException inside the AggregateException.
			AggregateException error = Assert.Throws<AggregateException>(() => read.Wait(5000));
			Assert.IsType<EndOfStreamException>(error.InnerException);
		}

		[Fact]
		public void CheckKeepsTheDaysAndRunsCountedSoFar()
		{
			// Days and runs set before a refused Validate must survive as the current licence's
			// GracePeriod and TimeSkewTolerance.
			HostContext.Current().SetUsedDays(2);
			HostContext.Current().SetRunCount(3);
			Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedComponent)));
			Assert.Equal(2, HostContext.GetCurrentLicense().GetGracePeriod());
			Assert.Equal(3, HostContext.GetCurrentLicense().GetTimeSkewTolerance());
		}

		/// <summary>
		/// Settings whose limits are all reached, with every message and process-ending flag off.
		/// </summary>
		private static Provider.LicenseDataLoader ReachedLimits(bool checkSystemClock, bool subscription)
		{
			// Each limit is already passed: NextCheckDate is yesterday, GraceDays 1 is below two
			// used days, and the first run reaches CacheMinutes 1.
			Provider.LicenseDataLoader loader = new Provider.LicenseDataLoader();
			loader.CheckSystemClock = checkSystemClock;
			loader.IsSubscription = subscription;
			loader.NextCheckDate = DateTime.Now.AddDays(-1);
			loader.GraceDays = 1;
			loader.CacheMinutes = 1;
			loader.AllowLanActivation = false;
			loader.AllowSeatSharing = false;
			loader.AllowRenewalReminder = false;
			loader.ShowActivationPrompt = false;
			return loader;
		}

		private static Provider.LicenseData UsedTwoDays()
		{
			Provider.LicenseData data = new Provider.LicenseData();
			data.ClientCount = 2;
			return data;
		}

		private static Provider.AttemptCounter Counter(int maxAttempts)
		{
			Provider.AttemptCounter counter = new Provider.AttemptCounter();
			counter.maxAttempts = maxAttempts;
			return counter;
		}

		/// <summary>
		/// A timer that never fires, so the watcher's Dispose call has a timer to dispose.
		/// </summary>
		private static Timer Idle()
		{
			return new Timer(state => { }, null, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Runs one watcher check from a Valid licence; answers how often Exiting was raised.
		/// </summary>
		private static int ExitsDuring(Action check)
		{
			int exits = 0;
			HostContext.ExitingHandler handler = () => exits++;
			HostContext.Current().SetStatus(LicenseStatus.Valid);
			HostContext.Exiting += handler;
			try
			{
				check();
			}
			finally
			{
				HostContext.Exiting -= handler;
			}
			return exits;
		}

		[Fact]
		public void EachWatcherExpiresOnceItsLimitIsReached()
		{
			// Without CheckSystemClock the first detection acts, so maxAttempts 5 plays no part.
			Provider.LicenseDataLoader loader = ReachedLimits(false, false);
			Provider.ExpiryWatcher expiry = new Provider.ExpiryWatcher(loader, new Provider.LicenseData(), typeof(LicenseCheckTests), null, null);
			expiry.counter = Counter(5);
			expiry.refreshTimer = Idle();
			Assert.Equal(1, ExitsDuring(() => expiry.CheckExpiry(null)));
			Assert.Equal(LicenseStatus.Expired, LicenseAccess.LicenseAccessor.GetLicenseType());

			Provider.UsageWatcher usage = new Provider.UsageWatcher(ReachedLimits(false, true), UsedTwoDays(), typeof(LicenseCheckTests), null, null);
			usage.counter = Counter(5);
			usage.timer = Idle();
			Assert.Equal(1, ExitsDuring(() => usage.CheckUsage(null)));
			Assert.Equal(LicenseStatus.SubscriptionExpired, LicenseAccess.LicenseAccessor.GetLicenseType());

			Provider.RunCountWatcher runs = new Provider.RunCountWatcher(loader, new Provider.LicenseData(), typeof(LicenseCheckTests), null, null);
			runs.counter = Counter(5);
			runs.timer = Idle();
			Assert.Equal(1, ExitsDuring(() => runs.CheckRunCount(null)));
			Assert.Equal(LicenseStatus.Expired, LicenseAccess.LicenseAccessor.GetLicenseType());
		}

		[Fact]
		public void WatcherBelowItsLimitDoesNothing()
		{
			Provider.LicenseDataLoader loader = ReachedLimits(false, false);
			// Each value is one short of expiry: NextCheckDate is tomorrow, GraceDays 2 equals the
			// used days (not above), and one run is below CacheMinutes 2.
			loader.NextCheckDate = DateTime.Now.AddDays(1);
			loader.GraceDays = 2;
			loader.CacheMinutes = 2;
			Provider.ExpiryWatcher expiry = new Provider.ExpiryWatcher(loader, new Provider.LicenseData(), typeof(LicenseCheckTests), null, null);
			expiry.counter = Counter(5);
			Provider.UsageWatcher usage = new Provider.UsageWatcher(loader, UsedTwoDays(), typeof(LicenseCheckTests), null, null);
			// A shared counter left at 0 shows that no watcher counted a detection.
			usage.counter = expiry.counter;
			Provider.RunCountWatcher runs = new Provider.RunCountWatcher(loader, new Provider.LicenseData(), typeof(LicenseCheckTests), null, null);
			runs.counter = expiry.counter;

			Assert.Equal(0, ExitsDuring(() =>
			{
				expiry.CheckExpiry(null);
				usage.CheckUsage(null);
				runs.CheckRunCount(null);
			}));
			Assert.Equal(LicenseStatus.Valid, LicenseAccess.LicenseAccessor.GetLicenseType());
			Assert.Equal(0, expiry.counter.attemptCount);
		}

		[Fact]
		public void WithCheckSystemClockWatchersActOnlyAfterMaxAttemptsDetections()
		{
			Provider.LicenseDataLoader loader = ReachedLimits(true, false);
			Provider.AttemptCounter counter = Counter(2);
			Provider.ExpiryWatcher expiry = new Provider.ExpiryWatcher(loader, new Provider.LicenseData(), typeof(LicenseCheckTests), null, null);
			expiry.counter = counter;
			expiry.refreshTimer = Idle();
			Provider.UsageWatcher usage = new Provider.UsageWatcher(loader, UsedTwoDays(), typeof(LicenseCheckTests), null, null);
			usage.counter = counter;
			usage.timer = Idle();

			// The same watcher run twice counts once; the usage watcher then brings the count to
			// maxAttempts 2 and acts.
			Assert.Equal(0, ExitsDuring(() => expiry.CheckExpiry(null)));
			Assert.Equal(0, ExitsDuring(() => expiry.CheckExpiry(null)));
			Assert.Equal(1, counter.attemptCount);
			Assert.Equal(1, ExitsDuring(() => usage.CheckUsage(null)));
			Assert.Equal(LicenseStatus.Expired, LicenseAccess.LicenseAccessor.GetLicenseType());
		}
	}
}
