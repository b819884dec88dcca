using System;
using System.Windows.Forms;

namespace Common
{
	/// <summary>
	/// Reminds a trial user of the days left. Register closes with OK, Continue with Cancel.
	/// </summary>
	public class TrialNagDialog : Form
	{
		public TrialNagDialog(Shareware shareware)
		{
			MainForm.SetUpDialog(this, Application.ProductName, 340, 100);
			MainForm.NewLabel(this, String.Format("This is an evaluation copy of {0}.\n{1} of {2} days left.",
				Application.ProductName, shareware.DaysLeft, shareware.Trial.DaysTotal), 12, 12, 316, 44);
			AcceptButton = MainForm.NewButton(this, "Register", 172, 66, null);
			AcceptButton.DialogResult = DialogResult.OK;
			CancelButton = MainForm.NewButton(this, "Continue", 253, 66, null);
			CancelButton.DialogResult = DialogResult.Cancel;
		}
	}
}
