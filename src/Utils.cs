using System;
using System.Globalization;

namespace Common
{
	public class Utils
	{
		/// <summary>
		/// The number in the string, or 0 where there is none.
		/// </summary>
		public static int TryParse0(string str)
		{
			int value;
			if (Int32.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				return value;
			return 0;
		}
	}
}
