/*
 * Splits one file into numbered parts of a fixed size and joins such parts back into one file,
 * copying through a 51200-byte buffer. Part files carry a three-digit number as their extension,
 * starting at .001, and IsKnownFile and GetSimilarFiles find a part's siblings and report up to
 * five gaps in the numbering. Join and Split share static state: they clear the cancel flag on
 * entry, check it after each buffer is written, and store the message of any exception in Error
 * before returning false. Progress and each finished output file are reported through two static
 * events that fire only when subscribed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Windows.Forms;

namespace Common
{
	class FileSplitJoin
	{
		static string m_error = "";
		/// <summary>
		/// Starts true and stays true between runs; only Join and Split reset it to false, so
		/// calling Cancel before a run has no effect on that run.
		/// </summary>
		static bool m_cancelled = true;
		const int BUFFER_SIZE = 51200;

		public const long SizeOfFloppy = 1468006;
		public const long SizeOfCd = 681574400;
		public const int MaxNumberOfParts = 1000;
		public const int MaxMissingParts = 5;
		public const string JoinedFileExtension = ".joined";

		/// <summary>
		/// Holds the message of the last failed Join or Split, or Split's changed-file notice; a
		/// successful run does not clear it.
		/// </summary>
		public static string Error { get{ return m_error; } set{ m_error = value; } }

		public static void Cancel()
		{
			m_cancelled = true;
		}

		/// <summary>
		/// Accepts an extension made only of dots and digits, such as ".007". A file with no
		/// extension, or with a lone dot, is no part.
		/// </summary>
		public static bool IsKnownFile(string file)
		{
			string extension = Path.GetExtension(file);			
			if (extension.Length < 2)
				return false;
			// Path.GetExtension starts at the last dot, so only the leading dot appears; any
			// number of digits passes, so '.1' and '.0123' count as parts as well as '.007'.
			foreach(char c in extension)
				if ((c != '.') && (!Char.IsDigit(c)))
					return false;
			return true;
		}

		public static void GetSimilarFiles(string file, List<string> list, List<string> missing)
		{
			// Both lists are cleared first, so a file that is not a part leaves them empty.
			list.Clear();
			missing.Clear();

			if (!IsKnownFile(file))
				return;
				
			string baseName = Path.GetFileNameWithoutExtension(file);
			// The base name with any extension finds every sibling; entries whose extension is not
			// numeric are dropped below, and the case-insensitive check keeps each path once.
			string pattern = baseName + ".*";
			string baseFolder = Path.GetDirectoryName(file);
			string[] entries = Directory.GetFiles(baseFolder, pattern);
			foreach(string entry in entries)
			{
				if (IsKnownFile(entry))
					if (list.Find(delegate(String s){return (String.Compare(entry, s, StringComparison.OrdinalIgnoreCase) == 0);}) == null)
						list.Add(entry);
			}
			
			// Sorting puts parts in numeric order only while their numbers share one width, as the
			// three-digit names from Split do.
			list.Sort();

			// When the highest number equals the count and numbering starts at 1 with no repeats,
			// nothing is missing: .001 to .004 gives 4 == 4.
			int lastEntryIndex = Convert.ToInt32(Path.GetExtension(list[list.Count-1]).Substring(1), 
				CultureInfo.InvariantCulture);
			if (lastEntryIndex == list.Count)
				return;

			// index holds the previous part number so each gap between neighbours is filled: with
			// .001, .002 and .005, reaching 5 adds base.003 and base.004.
			int index = 0;
			for(int i=0; (i<list.Count) && (missing.Count<MaxMissingParts); i++)
			{
				int entryIndex = Convert.ToInt32(Path.GetExtension(list[i]).Substring(1), CultureInfo.InvariantCulture);
				for(int j=index+1; j<entryIndex; j++)
				{
					// Missing names hold only the base name and number, with no folder.
					missing.Add(String.Format(CultureInfo.InvariantCulture, "{0}.{1:D3}", baseName, j));
					if (missing.Count >= MaxMissingParts)
						break;
				}
				index = entryIndex;
			}
		}

		public delegate void ProgressChangeEventHandler(int totalPercent, int filePercent, int fileIndex, string fileName);
		/// <summary>
		/// The events are static, so every subscriber sees progress from any Join or Split in the
		/// process.
		/// </summary>
		public static event ProgressChangeEventHandler ProgressChanged;
		
		//! Join and Split call this method to dispatch the ProgressChanged event.
		static void OnProgressChanged(int totalPercent, int filePercent, int fileIndex, string fileName)
		{
			if (ProgressChanged != null)
				ProgressChanged(totalPercent, filePercent, fileIndex, fileName);
		}
		
		public delegate void OutFileDoneEventHandler(string file);
		public static event OutFileDoneEventHandler OutFileDone;

		static void OnOutFileDone(string file)
		{
			if (OutFileDone != null)
				OutFileDone(file);
		}

		#region Join Methods
		static public bool Join(List<string> inFileList, string outFile)
		{
			FileStream inFileStream = null;
			FileStream outFileStream = null;

			m_cancelled = false;

			byte[] buffer = new byte[BUFFER_SIZE];
			try
			{
				long totalFileSize = 0;
				// Sizes are summed only when a listener exists, because the total is needed just
				// for progress percentages.
				if (ProgressChanged != null)
					foreach (string inFile in inFileList)
					{
						FileInfo info = new FileInfo(inFile);
						totalFileSize += info.Length;
					}

				int lastPercent = 0;
				outFileStream = new FileStream(outFile, FileMode.Create, FileAccess.Write);
				for(int i=0; i < inFileList.Count; i++)
				{
					int count = 0;
					inFileStream = new FileStream(inFileList[i], FileMode.Open, FileAccess.Read);	
					while((count = inFileStream.Read(buffer, 0, BUFFER_SIZE)) > 0)
					{
						outFileStream.Write(buffer, 0, count);
						// Percent is bytes written over the total of all inputs, raised only when
						// the whole percent rises, so about a hundred events per join; total and
						// file percent are equal here.
						int percent = (int)(((double)outFileStream.Length/totalFileSize)*100);
						if (lastPercent < percent)
						{
							lastPercent = percent;
							OnProgressChanged(lastPercent, lastPercent, 0, outFile);
						}
						// Checked after each buffer; the thrown exception lands in the catch
						// below, which keeps its message in Error.
						if (m_cancelled) 
							throw new Exception("The user cancelled the operation.");
					}
					inFileStream.Close();
					inFileStream = null;
				}
				outFileStream.Close();
				outFileStream = null;
				// A final 100 is sent when rounding down stopped short of it, before OutFileDone
				// reports the finished file.
				if (lastPercent < 100) OnProgressChanged(100, 100, 0, outFile);
				OnOutFileDone(outFile);
			}
			catch(Exception ex)
			{
				// Either stream may still be open when the failure comes mid-copy; the partly
				// written output stays on disk.
				Error = ex.Message;
				if (inFileStream != null) inFileStream.Close();
				if (outFileStream != null) outFileStream.Close();
				return false;
			}
			
			return true;
		}
		#endregion

		#region Split Methods
		static public bool Split(string inFile, string outFileBase, long size, long inFileSize)
		{			
			FileStream inFileStream = null;
			FileStream outFileStream = null;

			try
			{
				FileInfo inFileInfo = new FileInfo(inFile);				
				
				// A nonzero inFileSize is compared with the current length; zero skips the check.
				if (inFileSize != 0 && inFileSize != inFileInfo.Length)
				{
					Error = "Input file was changed by another application. Please start over by selecting the input file again.";
					
					return false;
				}

				m_cancelled = false;

				byte[] buffer = new byte[BUFFER_SIZE];

				// With no base given, parts are named after the input, e.g. data.bin.001.
				if (String.IsNullOrEmpty(outFileBase))
					outFileBase = inFile;
										
				string outFile = "";
				int lastPercent = 0;				
				inFileStream = new FileStream(inFile, FileMode.Open, FileAccess.Read);				
				bool done = false;
				
				int k = 1;
				while(!done)
				{
					long outFileSize = 0;
					outFileStream = null;
					while(!done)
					{
						// len keeps a part from exceeding size: with size 1468006, 28 full reads
						// write 1433600 bytes and the 29th asks for the remaining 34406.
						int len = BUFFER_SIZE;
						if (size-outFileSize < BUFFER_SIZE) len = (int)(size-outFileSize);
						int count = inFileStream.Read(buffer, 0, len);						
						// A read of zero bytes ends splitting; with size 0 the first read asks for
						// nothing, so no part is written.
						if (count <= 0) done = true;
						if (!done)
						{
							// A part file opens only once data was read for it, so an input whose
							// length is an exact multiple of size yields no empty last part.
							if (outFileStream == null)
							{
								// D3 pads to at least three digits: k=7 gives .007, k=1000 gives
								// .1000.
								outFile = String.Format(CultureInfo.InvariantCulture, "{0}.{1:D3}", outFileBase, k);
								outFileStream = new FileStream(outFile, FileMode.Create, FileAccess.Write);
								lastPercent = 0;
							}
							outFileStream.Write(buffer, 0, count);
							outFileSize += count;
							// File percent is the part's position over size, total percent the
							// input's position over its length; the fileIndex passed on is
							// zero-based.
							int percent = (int)(((double)outFileStream.Position/size)*100);
							
							if (percent > lastPercent)
							{
								lastPercent = percent;																
								int totalPercent = (int)(((double)inFileStream.Position/inFileStream.Length)*100);
								OnProgressChanged(totalPercent, lastPercent, k-1, outFile);
							}
							if (m_cancelled) 
								throw new Exception("The user cancelled the operation.");
						}
						// A part closes when full or when input ends; the final 100 covers a short
						// last part whose own percent never reached it.
						if (outFileSize > 0) 
							if((outFileSize == size) || done)
							{
								outFileStream.Close();
								outFileStream = null;								
								if (lastPercent < 100) 
								{
									int totalPercent = (int)(((double)inFileStream.Position/inFileStream.Length)*100);
									OnProgressChanged(totalPercent, 100, k-1, outFile);
								}
								OnOutFileDone(outFile);
								break;
							}
					}
					k++;
				}
				inFileStream.Close();
				inFileStream = null;
			}
			catch(Exception ex)
			{
				Error = ex.Message;
				if (inFileStream != null) inFileStream.Close();
				if (outFileStream != null) outFileStream.Close();
				return false;
			}

			return true;
		}
		#endregion
	}
}
