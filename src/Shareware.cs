/*
 * Tracks whether the program runs as a trial or as a registered copy and keeps that state between
 * runs. A SharewareRegistration record of user, key and date is read from and written to a
 * SharewareStorage, either a local file or a registry key, each with its own reversible encoding.
 * SharewareTrial counts days since the record's date and program uses in a separate file, and
 * marks trial records by a fixed user and key. SharewareEOrder runs purchases through the
 * eSellerate component and checks keys by prefix and then by that component. Shareware joins them:
 * its constructor reads storage and, when nothing usable comes back, writes a new trial record
 * dated now.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ESELLERATECONTROL365Lib;
using System.Globalization;

namespace Common
{
	/// <summary>
	/// User registration information.
	/// </summary>
	public class SharewareRegistration
	{
		string m_user = "";
		string m_key = "";
		/// <summary>
		/// MinValue marks a record made without a date; DaysElapsed on it gives a very large count.
		/// </summary>
		DateTime m_date = DateTime.MinValue;

		public SharewareRegistration()
		{
		}

		public SharewareRegistration(string user, string key)
		{
			m_user = user;
			m_key = key;
			// Stamps the current time, so trials and new registrations start their day count now.
			m_date = DateTime.Now;
		}

		public SharewareRegistration(string user, string key, DateTime date)
		{
			m_user = user;
			m_key = key;
			m_date = date;
		}

		public String User { get{ return m_user; } }
		public String Key { get{ return m_key; } }
		public DateTime Date { get{ return m_date; } }

		/// <summary>
		/// Only whole days count: a date of yesterday 15:00 seen at today's midnight gives 0 days 9
		/// hours, so 0; a future date gives a negative count.
		/// </summary>
		public int DaysElapsed { get{ return DateTime.Today.Subtract(m_date).Days; } }
	}

	/// <summary>
	/// Handlers for Trial operations.
	/// </summary>
	public class SharewareTrial
	{
		/// <summary>
		/// A record is a trial exactly when its user and key both equal these strings.
		/// </summary>
		const string TRIAL_USER = "Evaluation Copy";
		const string TRIAL_KEY = "Evaluation Copy";

		int m_daysTotal;
		int m_nagInterval;
		int m_usageCount;
		string m_usageCountFile;

		public SharewareTrial(int daysTotal, int nagInterval, string usageCountFile)
		{
			m_daysTotal = daysTotal;
			m_nagInterval = nagInterval;
			m_usageCountFile = usageCountFile;
			m_usageCount = 0;

			// With no nag interval the usage file is neither read nor written, and the count
			// starts at 0 each run.
			if (nagInterval > 0)
				ReadUsageCount();
		}

		public int DaysTotal { get{ return m_daysTotal; } }

		public int DaysElapsed(SharewareRegistration reg)
		{
			return reg.DaysElapsed;
		}

		public int DaysLeft(SharewareRegistration reg)
		{	
			// Negative elapsed days or a used-up trial both give 0: with 30 days total, 10 elapsed
			// gives 20, 35 gives 0 and -2 gives 0.
			int daysElapsed = reg.DaysElapsed;
			int daysLeft = m_daysTotal-daysElapsed;
			return (daysElapsed>=0 && daysLeft>=0) ? daysLeft : 0;
		}

		public int NagInterval { get{ return m_nagInterval; } }
		public int UsageCount { get{ return m_usageCount; } }

		void ReadUsageCount()
		{
			// A missing or unreadable file leaves the count at 0, and an empty file returns early
			// without changing it.
			try
			{
				StreamReader sr = new StreamReader(m_usageCountFile);
				string str = sr.ReadLine();
				if (str == null) { sr.Close(); return; }
				m_usageCount = Utils.TryParse0(str);
				sr.Close();
			}
			catch(Exception)
			{
			}
		}

		void WriteUsageCount()
		{
			// Overwrites the file with the count alone on one line, the single line ReadUsageCount
			// reads back; write errors are ignored.
			try
			{
				StreamWriter sw = new StreamWriter(m_usageCountFile, false);
				sw.WriteLine(m_usageCount.ToString());
				sw.Close();
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// True on the first use and on every nagInterval-th use after it. With interval 5, counts
		/// 1, 6 and 11 return true. With interval 1, every count returns true.
		/// </summary>
		public bool IncrementUsageCount()
		{
			// The count still rises with interval 0, but then lives only in memory and never nags.
			m_usageCount++;
			if (m_nagInterval > 0) WriteUsageCount();
			return (m_nagInterval > 0 && ((m_usageCount-1)%m_nagInterval) == 0);
		}

		public SharewareRegistration GenerateTrialKey()
		{
			return new SharewareRegistration(TRIAL_USER, TRIAL_KEY);
		}

		public bool IsTrial(SharewareRegistration reg)
		{
			return (reg.User == TRIAL_USER && reg.Key == TRIAL_KEY);
		}
	}

	/// <summary>
	/// Abstract data storage handler.
	/// Data is read from and written to a persistent device.
	/// </summary>
	public abstract class SharewareStorage
	{
		/// <summary>
		/// Set by each Read override; IsFirstUsage reports false until a Read has run.
		/// </summary>
		protected bool m_isFirstUsage; // answers to first time this user has used this program

		public bool IsFirstUsage()
		{
			return m_isFirstUsage;
		}
		
		public abstract SharewareRegistration Read();
		public abstract bool Write(SharewareRegistration reg);
	}

	/// <summary>
	/// Data storage handler that uses a local file to store the data.
	/// </summary>
	public class SharewareFileStorage : SharewareStorage
	{
		string m_file;

		public SharewareFileStorage(string file)
		{
			m_file = file;
		}

		byte[] ConvertToBinary(SharewareRegistration reg)
		{
			// User, key and date are joined by NUL characters and encoded as ASCII, so characters
			// outside ASCII are stored as '?'.
			string str = String.Format("{0}\0{1}\0{2:yyyyMMdd}", reg.User, reg.Key, reg.Date);

			ASCIIEncoding encoding = new ASCIIEncoding();
			byte[] buffer = encoding.GetBytes(str);

			// ASCII bytes are below 128, so inverting makes them 128 or more and never zero; the
			// NUL separators stay distinct, and inverting again restores each byte.
			for (int i=0; i<buffer.Length; i++)
				if (buffer[i] != 0)
					buffer[i] = (byte)~buffer[i];

			return buffer;
		}

		SharewareRegistration ConvertFromBinary(byte[] buffer)
		{
			// Inverts the buffer in place, reversing ConvertToBinary.
			for (int i=0; i<buffer.Length; i++)
				if (buffer[i] != 0)
					buffer[i] = (byte)~buffer[i];

			ASCIIEncoding encoding = new ASCIIEncoding();
			string str = encoding.GetString(buffer);

			string[] strs = str.Split(new char[]{'\0'});
			// Fewer than three fields or a date not in yyyyMMdd form give null, which makes
			// Shareware start a new trial; fields past the third are ignored.
			if (strs.Length < 3)
				return null;

			string user = strs[0];
			string key = strs[1];
			string dateStr = strs[2];			

			DateTime date = DateTime.MinValue;
			try
			{
				date = DateTime.ParseExact(dateStr, "yyyyMMdd", CultureInfo.CurrentCulture);
			}
			catch(Exception)
			{
				return null;
			}

			return new SharewareRegistration(user, key, date);
		}

		public override SharewareRegistration Read()
		{
			// First usage means the file was absent before this read; an existing file that cannot
			// be opened returns null but is not first usage.
			m_isFirstUsage = !File.Exists(m_file);
			FileStream stream = null;

			try
			{
				stream = new FileStream(m_file, FileMode.Open);
			}
			catch(Exception)
			{
				return null;
			}

			long lstream = stream.Length;
			// Only the first 256 bytes of the file are decoded.
			if (lstream > 256) lstream = 256;

			byte[] buffer = new byte[lstream];
			stream.Read(buffer, 0, buffer.Length);

			stream.Close();

			return ConvertFromBinary(buffer);
		}

		public override bool Write(SharewareRegistration reg)
		{
			Stream stream;

			try
			{
				// FileMode.Create replaces any earlier record; false comes back only when the file
				// cannot be opened.
				stream = new FileStream(m_file, FileMode.Create);
			}
			catch(Exception)
			{
				return false;
			}

			byte[] buffer = ConvertToBinary(reg);
			stream.Write(buffer, 0, buffer.Length);
			stream.Close();

			return true;
		}
	}

	/// <summary>
	/// Data storage handler that stores the data in the Windows Registry.
	/// </summary>
	public class SharewareRegistryStorage : SharewareStorage
	{
		/// <summary>
		/// Records live under HKEY_LOCAL_MACHINE at this base plus the subkey given to the
		/// constructor.
		/// </summary>
		const string m_regBaseKey = @"Software\Microsoft\";
		const string m_regValueUser = "Resu";
		const string m_regValueCode = "Edoc";
		const string m_regValueDate = "Etad";

		string m_regSubKey;

		public SharewareRegistryStorage(string regSubKey)
		{
			m_regSubKey = regSubKey;
		}

		public static string Rot13(string str)
		{
			StringBuilder sb = new StringBuilder(str);

			// Letters rotate by 13 of 26 and digits by 5 of 10, half of each range, so applying
			// Rot13 twice restores the input: 'a7' becomes 'n2' and back; other characters stay as
			// they are.
			for (int i=0; i<sb.Length; i++)
			{
				char c = sb[i];
				if (c>='a' && c<='z') sb[i] = (char)((((int)c-(int)'a')+13)%26 + (int)'a');
				if (c>='A' && c<='Z') sb[i] = (char)((((int)c-(int)'A')+13)%26 + (int)'A');
				if (c>='0' && c<='9') sb[i] = (char)((((int)c-(int)'0')+ 5)%10 + (int)'0');
			}

			return sb.ToString();
		}

		public override SharewareRegistration Read()
		{
			string fullRegPath = m_regBaseKey + m_regSubKey;
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(fullRegPath);
			// A missing key means first usage and no record.
			m_isFirstUsage = (regKey == null);
			if (regKey == null)
				return null;

			// Missing values default to empty strings; an empty date then fails ParseExact and
			// Read returns null.
			string user = Rot13((string)regKey.GetValue(m_regValueUser, ""));

			string code = Rot13((string)regKey.GetValue(m_regValueCode, ""));

			string dateStr = Rot13((string)regKey.GetValue(m_regValueDate, ""));
			DateTime date = DateTime.MinValue;
			try
			{
				date = DateTime.ParseExact(dateStr, "yyyyMMdd", CultureInfo.CurrentCulture);
			}
			catch(Exception)
			{
				return null;
			}

			return new SharewareRegistration(user, code, date);
		}

		public override bool Write(SharewareRegistration reg)
		{
			string fullRegPath = m_regBaseKey + m_regSubKey;
			// CreateSubKey opens or creates the key; each value is stored through Rot13, the date
			// as yyyyMMdd digits.
			RegistryKey regKey = Registry.LocalMachine.CreateSubKey(fullRegPath);
			if (regKey == null)
				return false;

			regKey.SetValue(m_regValueUser, Rot13(reg.User));
			regKey.SetValue(m_regValueCode, Rot13(reg.Key));
			regKey.SetValue(m_regValueDate, Rot13(reg.Date.ToString("yyyyMMdd")));
			return true;
		}
	}
	
	/// <summary>
	/// Handlers for the Purchase and Registration operations which
	/// rely on the eSellerate Component 
	/// </summary>
	public class SharewareEOrder
	{
		/// <summary>
		/// Created once per instance and used both for purchases and for validating keys.
		/// </summary>
		eSellerClass m_eSeller;

		string m_productName;

		string[] m_validPrefixList;

		string m_publisherKey;
		string m_publisherId;
		string m_integratedSellerId;
		string m_previewCert;
		string m_affiliateId;

		public SharewareEOrder(string productName, string[] validPrefixList, string publisherKey, 
			 string publisherId, string integratedSellerId, string previewCert, string affiliateId)
		{
			m_eSeller = new eSellerClass();

			m_productName = productName;

			m_validPrefixList = validPrefixList;

			m_publisherKey = publisherKey;

			m_publisherId = publisherId;
			m_integratedSellerId = integratedSellerId;
			m_previewCert = previewCert;
			m_affiliateId = affiliateId;
		}

		public SharewareRegistration Purchase()
		{
			SharewareRegistration reg = null;

			string productName = String.Format("{0} Delivery Wizard", m_productName);
			string description = String.Format("Welcome to the {0} Delivery Wizard. This wizard will walk you "
				+ "through the steps needed to purchase and register your copy of '{0}'.", m_productName);

			// Only the result code is used: -3 means the buyer cancelled and returns null with no
			// message, 0 means success, and any other code shows the manual purchase steps.
			int result = m_eSeller.Purchase(m_publisherId, m_integratedSellerId, m_previewCert, "", productName, description,
				0, "", m_affiliateId, "", "", "");

			const int CUST_CANCELED_PURCHASE = -3;
			const int OP_SUCCESS = 0;

			if (result != CUST_CANCELED_PURCHASE)
			{
				if (result != OP_SUCCESS)
				{
					string msg = String.Format(
						"{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n{6}\n{7}\n{8}"
						, String.Format("{0} Delivery Wizard encountered an error during purchase.", m_productName)
						, String.Format("Please try our home page to buy {0} instead.", m_productName)
						, "   *   Click the 'About' Button around the top-right corner of the program."
						, "   *   Click on the 'Home Page' link or open that link in your Browser."
						, "   *   Click the 'Buy' Button on the product page and complete the steps."
						, "   *   Check your email and note the 'Name' 'Serial Number' pair sent to you."
						, "   *   Click the 'Register' Button around the top-right corner of the program."
						, "   *   Enter 'Name' and 'Serial Number'."
						, "   *   Click the 'Apply' Button."
						);
					MessageBox.Show(msg, "Purchase Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Error);					
				}
				else
				{
					//! More than one serial number could be returned in the [1..n]
					//! But we only use the first one.
					if (m_eSeller.GetSerialNumberCount() > 0)
					{
						// The value from GetSerialNumberKey becomes the user and GetSerialNumber
						// the key.
						string user = m_eSeller.GetSerialNumberKey(1);
						string key = m_eSeller.GetSerialNumber(1);
							
						reg = new SharewareRegistration(user, key);

						// A returned serial must still pass IsValid; if it fails, or none came
						// back, reg stays null and the manual-entry message follows.
						if (IsValid(reg))
						{
							MessageBox.Show(
								String.Format("Registration successful.\nThank you for registering your copy of '{0}'.", m_productName),
								"Registration Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
						}
						else
						{
							reg = null;
						}
					}

					if (reg == null)
					{
						string msg = String.Format(
							"{0}\n{1}\n{2}\n{3}\n{4}\n{5}"
							, "Purchase wizard did not return expected serial numbers."
							, "Please try entering the serial number manually."
							, "   *   Check your email and note the 'Name' 'Serial Number' pair sent to you."
							, "   *   Click the 'Register' Button around the top-right corner of the program."
							, "   *   Enter 'Name' and 'Serial Number'."
							, "   *   Click the 'Apply' Button."
							);
						MessageBox.Show(msg, "Registration Error", 
							MessageBoxButtons.OK, MessageBoxIcon.Error);				
					}
				}
			}

			return reg;
		}

		public bool IsValid(SharewareRegistration reg)
		{
			//! Perform a quick local validation first...
			int result = -1;

			// Both sides are lowered, so the prefix match ignores case; an empty prefix list
			// rejects every key, and an empty prefix in it accepts any.
			string lkey = reg.Key.ToLower();
			bool validPrefix = false;

			foreach(string validPrefix_ in m_validPrefixList)
			{
				if (lkey.StartsWith(validPrefix_.ToLower()))
				{
					validPrefix = true; 
					break;
				}
			}
			
			if (!validPrefix)
			{
				return false;
			}

			//! Then see if Eseller says it's okay			
			result = m_eSeller.ValidateSerialNumber(reg.Key, reg.User, "", m_publisherKey);
			// A component result of zero or more counts as valid, a negative one as invalid.
			return (result >= 0);
		}
	}

	/// <summary>
	/// Represents the Shareware distribution model.
	/// </summary>
	public class Shareware
	{
		SharewareRegistration m_registration;

		SharewareTrial m_trial;
		SharewareStorage m_storage;
		SharewareEOrder m_eOrder;		

		public Shareware(SharewareTrial trial, SharewareStorage storage, SharewareEOrder eOrder)
		{
			m_trial = trial;
			m_storage = storage;
			m_eOrder = eOrder;

			// With no usable record a new trial dated now is written, so a record that cannot be
			// decoded is replaced and the trial day count restarts.
			bool okay = Read();
			if (!okay)
			{
				StartTrial();
			}
		}

		public SharewareRegistration Registration { get{ return m_registration; } }
		public SharewareTrial Trial { get{ return m_trial; } }
		public SharewareStorage Storage { get{ return m_storage; } }
		public SharewareEOrder EOrder { get{ return m_eOrder; } }

		/// <summary>
		/// Each read runs the full IsValid check, including the component call; nothing is cached.
		/// </summary>
		public bool IsRegistered { get{ return m_eOrder.IsValid(m_registration); } }
		public bool IsTrial { get{ return m_trial.IsTrial(m_registration); } }
		public bool IsFirstUsage() { return m_storage.IsFirstUsage(); }

		public int DaysLeft { get{ return m_trial.DaysLeft(m_registration); } }

		public void StartTrial()
		{
			// Replaces any current record and writes it; the result of Write is not checked here.
			m_registration = m_trial.GenerateTrialKey();
			Write();
		}

		public void Unregister()
		{
			// Only a currently valid registration is replaced; a trial keeps its start date.
			if (IsRegistered)
			{
				StartTrial();
			}
		}

		public bool Register(string user, string key)
		{
			SharewareRegistration reg = new SharewareRegistration(user, key);
			// The record is stored only after the key validates; a false return leaves the current
			// record unchanged.
			bool valid = m_eOrder.IsValid(reg);
			if (valid)
			{
				m_registration = reg;
				Write();
				return true;
			}

			return false;
		}

		public bool Purchase()
		{
			// Null covers cancel, purchase error and an unusable serial, each except cancel
			// already reported to the user, and the current record then stays.
			SharewareRegistration reg = m_eOrder.Purchase();
			if (reg != null)
			{
				m_registration = reg;
				Write();
				return true;
			}

			return false;
		}

		public bool Read()
		{
			// A null record leaves m_registration as it was, which is null on the first call from
			// the constructor.
			SharewareRegistration reg = m_storage.Read();
			if (reg != null)
			{
				m_registration = reg;
				return true;
			}

			return false;
		}

		public bool Write()
		{
			return m_storage.Write(m_registration);
		}

		public void ShowRegistrationDialog(IWin32Window owner)
		{
			RegistrationDialog rDlg = new RegistrationDialog(this);
			rDlg.ShowDialog(owner);
		}

		public void ShowTrialNagDialog(IWin32Window owner)
		{
			TrialNagDialog nagDlg = new TrialNagDialog(this);
			// Choosing OK in the nag dialog leads straight on to the registration dialog.
			DialogResult result = nagDlg.ShowDialog(owner);
			if (result == DialogResult.OK)
			{
				ShowRegistrationDialog(owner);
			}
		}

		public void IncUsageAndShowNagDialog(IWin32Window owner)
		{
			// Uses are counted only while the record is a trial; IncrementUsageCount decides
			// whether this use shows the nag dialog.
			if (IsTrial)
			{
				if (m_trial.IncrementUsageCount())
				{
					ShowTrialNagDialog(owner);
				}
			}
		}

		public void ShowAboutDialog(IWin32Window owner)
		{
			AboutDialog aDlg = new AboutDialog(this);
			// As with the nag dialog, OK leads to the registration dialog.
			DialogResult result = aDlg.ShowDialog(owner);
			if (result == DialogResult.OK)
			{
				ShowRegistrationDialog(owner);
			}
		}
	}
}
