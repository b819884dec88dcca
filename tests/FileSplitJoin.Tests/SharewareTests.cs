using System;
using System.IO;
using Xunit;

// FileSplitJoin's events and cancel flag, and the purchase stand-in's paid pair, are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common
{
	public class SharewareTests : IDisposable
	{
		string m_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public void Dispose()
		{
			if (Directory.Exists(m_folder))
				Directory.Delete(m_folder, true);
		}

		[Fact]
		public void NewFolderStartsTrialWithAllDaysLeft()
		{
			Shareware shareware = MainForm.CreateShareware(m_folder);
			Assert.True(shareware.IsTrial);
			Assert.False(shareware.IsRegistered);
			Assert.Equal(shareware.Trial.DaysTotal, shareware.DaysLeft);
		}
	}
}
