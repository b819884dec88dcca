/*
 * Lets the user enter a name and serial number for Shareware.Register, buy a copy, or remove the
 * current registration. Apply and Buy close the dialog with OK only when they succeed; otherwise
 * it stays open for another try. Close returns Cancel.
 */
using System;
using System.Windows.Forms;

namespace Common
{
	/// <summary>
	/// Registers a name and serial number, buys one, or unregisters.
	/// </summary>
	public class RegistrationDialog : Form
	{
		Shareware m_shareware;
		TextBox m_name = new TextBox();
		TextBox m_serial = new TextBox();
		Button m_unregister;

		public RegistrationDialog(Shareware shareware)
		{
			m_shareware = shareware;
			MainForm.SetUpDialog(this, "Register", 360, 110);
			MainForm.NewLabel(this, "Name", 12, 15, 90, 20);
			MainForm.AddTo(this, m_name, 105, 12, 243, 20);
			MainForm.NewLabel(this, "Serial Number", 12, 45, 90, 20);
			MainForm.AddTo(this, m_serial, 105, 42, 243, 20);
			AcceptButton = MainForm.NewButton(this, "Apply", 30, 76, OnApply);
			MainForm.NewButton(this, "Buy", 111, 76, OnBuy);
			m_unregister = MainForm.NewButton(this, "Unregister", 192, 76, OnUnregister);
			// Unregister is only offered while a registration exists.
			m_unregister.Enabled = shareware.IsRegistered;
			CancelButton = MainForm.NewButton(this, "Close", 273, 76, null);
			CancelButton.DialogResult = DialogResult.Cancel;
		}

		void OnApply(object sender, EventArgs e)
		{
			// False means the pair was not accepted; the tests show that the serial must also
			// carry a listed prefix.
			if (m_shareware.Register(m_name.Text, m_serial.Text))
			{
				MessageBox.Show(this, String.Format("Registration successful.\nThank you for registering your copy of '{0}'.",
					Application.ProductName), "Registration Successful", MessageBoxButtons.OK, MessageBoxIcon.Information);
				DialogResult = DialogResult.OK;
			}
			else
				MessageBox.Show(this, "The name or serial number is not valid.", "Registration Error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		void OnBuy(object sender, EventArgs e)
		{
			// A failed purchase leaves the dialog open.
			if (m_shareware.Purchase())
				DialogResult = DialogResult.OK;
		}

		void OnUnregister(object sender, EventArgs e)
		{
			m_shareware.Unregister();
			// The button's state is read back from Shareware rather than simply cleared.
			m_unregister.Enabled = m_shareware.IsRegistered;
		}
	}
}
