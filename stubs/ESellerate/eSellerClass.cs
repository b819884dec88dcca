// Stand-in for the eSellerate purchase component, an outside billing service that is not
// rebuilt here. It answers unpaid: Purchase fails and no serial number validates. Only a test's
// own call to SetPaid records one paid user and serial number pair.

namespace ESELLERATECONTROL365Lib
{
	public class eSellerClass
	{
		const int PURCHASE_FAILED = -1;
		const int OP_SUCCESS = 0;
		const int INVALID_SERIAL = -1;

		static string m_paidUser;
		static string m_paidSerial;

		string[] m_users = new string[0];
		string[] m_serials = new string[0];

		/// <summary>
		/// Records the one paid pair; null for both makes the component unpaid again.
		/// </summary>
		public static void SetPaid(string user, string serial)
		{
			m_paidUser = user;
			m_paidSerial = serial;
		}

		public int Purchase(string publisherId, string integratedSellerId, string previewCert, string unused4,
			string title, string description, int unused7, string unused8, string affiliateId,
			string unused10, string unused11, string unused12)
		{
			if (m_paidSerial == null)
				return PURCHASE_FAILED;
			m_users = new string[]{ m_paidUser };
			m_serials = new string[]{ m_paidSerial };
			return OP_SUCCESS;
		}

		public int GetSerialNumberCount()
		{
			return m_serials.Length;
		}

		// Serial numbers are indexed from 1.
		public string GetSerialNumberKey(int index)
		{
			return m_users[index-1];
		}

		public string GetSerialNumber(int index)
		{
			return m_serials[index-1];
		}

		public int ValidateSerialNumber(string serial, string user, string unused3, string publisherKey)
		{
			if (m_paidSerial != null && serial == m_paidSerial && user == m_paidUser)
				return OP_SUCCESS;
			return INVALID_SERIAL;
		}
	}
}
