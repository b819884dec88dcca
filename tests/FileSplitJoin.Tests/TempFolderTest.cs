using System;
using System.IO;

namespace Common
{
	/// <summary>
	/// Gives each test an empty folder of its own and removes it afterwards.
	/// </summary>
	public abstract class TempFolderTest : IDisposable
	{
		protected string m_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		protected TempFolderTest()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}
	}
}
