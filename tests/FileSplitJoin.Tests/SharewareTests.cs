using System.IO;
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
	}
}
