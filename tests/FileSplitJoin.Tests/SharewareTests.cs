/*
 * Tests the shareware state through MainForm.CreateShareware in a per-test folder. The cases cover
 * a fresh trial, reading the saved state on a second start, counting trial days, recovering from a
 * corrupt file, the nag interval, registering only paid serials with the right prefix, and keeping
 * registry subkeys apart. Parallel runs are turned off because of the static state noted below.
 */
using System;
using System.IO;
using ESELLERATECONTROL365Lib;
using Microsoft.Win32;
using Xunit;

// FileSplitJoin's events and cancel flag, and the purchase stand-in's paid pair, are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common
{
	public class SharewareTests : TempFolderTest
	{

		[Fact]
		public void NewFolderStartsTrialWithAllDaysLeft()
		{
			Shareware shareware = MainForm.CreateShareware(m_folder);
			Assert.True(shareware.IsTrial);
			Assert.False(shareware.IsRegistered);
			Assert.Equal(shareware.Trial.DaysTotal, shareware.DaysLeft);
		}

		[Fact]
		public void SecondStartReadsTheSameRegistration()
		{
			// The second instance reads the stored date, which equals the date part of the first
			// instance's date.
			Shareware first = MainForm.CreateShareware(m_folder);
			Assert.True(first.IsFirstUsage());
			Shareware second = MainForm.CreateShareware(m_folder);
			Assert.False(second.IsFirstUsage());
			Assert.True(second.IsTrial);
			Assert.Equal(first.Registration.Date.Date, second.Registration.Date);
		}

		[Fact]
		public void TrialDaysLeftAndCorruptFile()
		{
			SharewareFileStorage storage = new SharewareFileStorage(Path.Combine(m_folder, "Registration.dat"));
			// This trial is only used to make a valid trial user and key.
			SharewareRegistration trial = new SharewareTrial(30, 0, "").GenerateTrialKey();
			// Dated 12 days ago with 30 days gives 18 left; 40 days ago gives 0, not -10; a date 3
			// days ahead also gives 0.
			storage.Write(new SharewareRegistration(trial.User, trial.Key, DateTime.Today.AddDays(-12)));
			Assert.Equal(18, MainForm.CreateShareware(m_folder).DaysLeft);
			storage.Write(new SharewareRegistration(trial.User, trial.Key, DateTime.Today.AddDays(-40)));
			Assert.Equal(0, MainForm.CreateShareware(m_folder).DaysLeft);
			storage.Write(new SharewareRegistration(trial.User, trial.Key, DateTime.Today.AddDays(3)));
			Assert.Equal(0, MainForm.CreateShareware(m_folder).DaysLeft);

			// An unreadable file is treated as a fresh trial and rewritten with today's date.
			File.WriteAllText(Path.Combine(m_folder, "Registration.dat"), "corrupt");
			Shareware shareware = MainForm.CreateShareware(m_folder);
			Assert.True(shareware.IsTrial);
			Assert.Equal(30, shareware.DaysLeft);
			Assert.Equal(DateTime.Today, storage.Read().Date);
		}

		[Fact]
		public void NagOnFirstUseAndEveryIntervalAfter()
		{
			string file = Path.Combine(m_folder, "UsageCount.txt");
			SharewareTrial trial = new SharewareTrial(30, 5, file);
			string nags = "";
			// With an interval of 5, uses 1, 6 and 11 nag; the count is saved, so a new instance
			// reads 11; an interval of 1 nags on each use.
			for (int i = 0; i < 11; i++)
				nags += trial.IncrementUsageCount() ? "N" : ".";
			Assert.Equal("N....N....N", nags);
			Assert.Equal(11, new SharewareTrial(30, 5, file).UsageCount);

			SharewareTrial everyUse = new SharewareTrial(30, 1, Path.Combine(m_folder, "Every.txt"));
			Assert.True(everyUse.IncrementUsageCount());
			Assert.True(everyUse.IncrementUsageCount());
		}

		[Fact]
		public void RegisterOnlyAPaidSerialWithAListedPrefix()
		{
			Shareware shareware = MainForm.CreateShareware(m_folder);
			DateTime trialDate = shareware.Registration.Date;
			try
			{
				// A paid serial without the FSJ prefix is refused, and so is an unpaid serial with
				// it; neither changes the trial.
				eSellerClass.SetPaid("Ann", "XYZ-1");
				Assert.False(shareware.Register("Ann", "XYZ-1"));
				eSellerClass.SetPaid(null, null);
				Assert.False(shareware.Register("Ann", "FSJ-1"));
				Assert.True(shareware.IsTrial);
				Assert.Equal(trialDate, shareware.Registration.Date);

				// A valid registration is saved and read by the next instance.
				eSellerClass.SetPaid("Ann", "FSJ-1");
				Assert.True(shareware.Register("Ann", "FSJ-1"));
				Shareware again = MainForm.CreateShareware(m_folder);
				Assert.True(again.IsRegistered);
				Assert.Equal("Ann", again.Registration.User);

				// Unregistering starts a fresh trial with all days left.
				again.Unregister();
				Assert.True(again.IsTrial);
				Assert.Equal(again.Trial.DaysTotal, MainForm.CreateShareware(m_folder).DaysLeft);
			}
			finally
			{
				eSellerClass.SetPaid(null, null);
			}
		}

		[Fact]
		public void RegistryStorageKeepsEachSubKeyApart()
		{
			// The random folder name gives a subkey that no other run uses; it is deleted in
			// finally.
			string name = Path.GetFileName(m_folder);
			SharewareRegistryStorage storage = new SharewareRegistryStorage(name);
			SharewareRegistryStorage other = new SharewareRegistryStorage(name + "Other");
			try
			{
				// An empty key reads as null and counts as first usage; Write stamps today's date.
				Assert.Null(storage.Read());
				Assert.True(storage.IsFirstUsage());
				Assert.True(storage.Write(new SharewareRegistration("Ann", "FSJ-1")));
				SharewareRegistration reg = storage.Read();
				Assert.Equal("Ann", reg.User);
				Assert.Equal("FSJ-1", reg.Key);
				Assert.Equal(DateTime.Today, reg.Date);
				Assert.False(storage.IsFirstUsage());
				Assert.Null(other.Read());
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\" + name, false);
			}
		}
	}
}
