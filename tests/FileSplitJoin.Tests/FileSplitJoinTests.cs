/*
 * Runs FileSplitJoin on real files in each test's own temp folder. It covers a split and join
 * round trip, finding parts and gaps, refusing changed or missing input, and cancelling from a
 * progress handler. Handlers added to the static events are removed in finally so that they do not
 * reach later tests.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Common
{
	public class FileSplitJoinTests : TempFolderTest
	{
		/// <summary>
		/// The i / 251 term shifts the repeating i * 7 pattern, so a block joined at the wrong
		/// offset is unlikely to compare equal.
		/// </summary>
		string MakeFile(string name, int length)
		{
			byte[] data = new byte[length];
			for (int i = 0; i < length; i++)
				data[i] = (byte)(i * 7 + i / 251);
			string file = Path.Combine(m_folder, name);
			File.WriteAllBytes(file, data);
			return file;
		}

		[Fact]
		public void SplitThenJoinGivesTheInputBack()
		{
			// Two full parts plus 1,000 bytes give three parts, the last one 1,000 bytes long.
			string input = MakeFile("data.bin", (int)(2 * FileSplitJoin.SizeOfFloppy) + 1000);
			List<string> written = new List<string>();
			FileSplitJoin.OutFileDoneEventHandler onDone = delegate(string file) { written.Add(file); };
			FileSplitJoin.OutFileDone += onDone;
			try
			{
				Assert.True(FileSplitJoin.Split(input, "", FileSplitJoin.SizeOfFloppy, new FileInfo(input).Length));
				Assert.Equal(new string[]{ input + ".001", input + ".002", input + ".003" }, written.ToArray());
				Assert.Equal(FileSplitJoin.SizeOfFloppy, new FileInfo(input + ".002").Length);
				Assert.Equal(1000, new FileInfo(input + ".003").Length);

				List<string> list = new List<string>();
				List<string> missing = new List<string>();
				// Starting from a middle part still finds the whole set in order.
				FileSplitJoin.GetSimilarFiles(input + ".002", list, missing);
				Assert.Equal(written, list);
				Assert.Empty(missing);

				string joined = input + FileSplitJoin.JoinedFileExtension;
				Assert.True(FileSplitJoin.Join(list, joined));
				Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(joined));
			}
			finally
			{
				FileSplitJoin.OutFileDone -= onDone;
			}
		}

		[Fact]
		public void GetSimilarFilesReportsGapsAndRejectsNonParts()
		{
			MakeFile("a.txt.001", 1);
			MakeFile("a.txt.002", 1);
			MakeFile("a.txt.005", 1);
			List<string> list = new List<string>();
			List<string> missing = new List<string>();
			FileSplitJoin.GetSimilarFiles(Path.Combine(m_folder, "a.txt.005"), list, missing);
			Assert.Equal(3, list.Count);
			Assert.Equal(new string[]{ "a.txt.003", "a.txt.004" }, missing.ToArray());

			MakeFile("b", 1);
			MakeFile("b.001", 1);
			MakeFile("b.002", 1);
			// The lists are reused, so the counts show that each call clears both; the plain file
			// b has no numeric extension and is not counted.
			FileSplitJoin.GetSimilarFiles(Path.Combine(m_folder, "b.002"), list, missing);
			Assert.Equal(2, list.Count);
			Assert.Empty(missing);

			// Neither a file without an extension nor one with a non-numeric extension counts as a
			// part.
			FileSplitJoin.GetSimilarFiles(MakeFile("noextension", 1), list, missing);
			Assert.Empty(list);
			FileSplitJoin.GetSimilarFiles(Path.Combine(m_folder, "a.txt"), list, missing);
			Assert.Empty(list);
		}

		[Fact]
		public void SplitFailsOnChangedOrMissingInput()
		{
			string input = MakeFile("data.bin", 100);
			// The expected length of 99 differs from the real 100, so Split fails before it writes
			// any part.
			Assert.False(FileSplitJoin.Split(input, "", FileSplitJoin.SizeOfFloppy, 99));
			Assert.Contains("changed by another application", FileSplitJoin.Error);
			Assert.False(File.Exists(input + ".001"));

			// Error is static and survives between calls, so it is cleared before the next check.
			FileSplitJoin.Error = "";
			Assert.False(FileSplitJoin.Split(Path.Combine(m_folder, "missing.bin"), "", FileSplitJoin.SizeOfFloppy, 0));
			Assert.NotEqual("", FileSplitJoin.Error);
		}

		[Fact]
		public void CancelFromProgressHandlerStopsSplitAndJoin()
		{
			// The file is large enough to report progress, and the handler cancels at the first
			// report, for both Split and Join.
			string input = MakeFile("data.bin", 200000);
			FileSplitJoin.ProgressChangeEventHandler onProgress = delegate(int totalPercent, int filePercent, int fileIndex, string fileName)
			{
				FileSplitJoin.Cancel();
			};
			FileSplitJoin.ProgressChanged += onProgress;
			try
			{
				Assert.False(FileSplitJoin.Split(input, "", FileSplitJoin.SizeOfFloppy, 0));
				Assert.Equal("The user cancelled the operation.", FileSplitJoin.Error);
				FileSplitJoin.Error = "";
				Assert.False(FileSplitJoin.Join(new List<string>{ input }, input + FileSplitJoin.JoinedFileExtension));
				Assert.Equal("The user cancelled the operation.", FileSplitJoin.Error);
			}
			finally
			{
				FileSplitJoin.ProgressChanged -= onProgress;
			}
		}
	}
}
