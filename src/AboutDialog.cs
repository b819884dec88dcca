using System;
using System.Windows.Forms;

namespace Common
{
	/// <summary>
	/// The product, its version and the registration state. Register closes with OK, Close with
	/// Cancel.
	/// </summary>
	public class AboutDialog : Form
	{
		public AboutDialog(Shareware shareware)
		{
			MainForm.SetUpDialog(this, "About", 340, 110);
			string state = shareware.IsRegistered
				? String.Format("Registered to {0}.", shareware.Registration.User)
				: String.Format("Evaluation copy: {0} of {1} days left.", shareware.DaysLeft, shareware.Trial.DaysTotal);
			MainForm.NewLabel(this, String.Format("{0} {1}\n\n{2}", Application.ProductName, Application.ProductVersion, state),
				12, 12, 316, 54);
			AcceptButton = MainForm.NewButton(this, "Register", 172, 76, null);
			AcceptButton.DialogResult = DialogResult.OK;
			CancelButton = MainForm.NewButton(this, "Close", 253, 76, null);
			CancelButton.DialogResult = DialogResult.Cancel;
		}
	}
}
