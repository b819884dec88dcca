/*
 * Builds the window that splits a chosen file into floppy- or CD-sized parts, or joins numbered
 * parts back into one file, and lets either job start only when the shareware state allows it. The
 * constructor creates the Shareware object in a per-user application-data folder and lays out the
 * controls with the static helpers, which the dialogs also use. It then subscribes to
 * FileSplitJoin's static events and passes each callback to the UI thread with BeginInvoke.
 * OnSplit and OnJoin check MayRun and the input, then hand a closure to Start, which runs it on a
 * background thread and re-enables the buttons when it returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Common
{
	/// <summary>
	/// The main window: Split and Join, and the About and Register buttons at the top-right.
	/// </summary>
	public class MainForm : Form
	{
		const int TRIAL_DAYS = 30;
		/// <summary>
		/// Both limits go to SharewareTrial in CreateShareware; the tests show that an interval of
		/// 5 nags on uses 1, 6 and 11.
		/// </summary>
		const int NAG_INTERVAL = 5;

		/// <summary>
		/// True means success; on false, Start shows FileSplitJoin.Error.
		/// </summary>
		delegate bool Operation();

		Shareware m_shareware;
		/// <summary>
		/// Length read when the split file was browsed; OnSplit uses it for the part-count check
		/// and passes it to Split, which fails when the file's length no longer matches.
		/// </summary>
		long m_splitFileSize;

		TextBox m_splitFile = new TextBox();
		RadioButton m_floppy = new RadioButton();
		RadioButton m_cd = new RadioButton();
		TextBox m_joinFile = new TextBox();
		Label m_fileLabel = new Label();
		ProgressBar m_totalProgress = new ProgressBar();
		ProgressBar m_fileProgress = new ProgressBar();
		ListBox m_doneList = new ListBox();
		/// <summary>
		/// The Split and Join buttons, collected by NewFileGroup so that SetRunning can disable
		/// both while a job runs.
		/// </summary>
		List<Button> m_startButtons = new List<Button>();
		Button m_cancel;

		public MainForm()
		{
			// The trial counter and registration live under the user's application-data folder, in
			// a subfolder named after the product.
			m_shareware = CreateShareware(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Application.ProductName));

			Text = Application.ProductName;
			ClientSize = new Size(520, 420);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;

			NewButton(this, "About", 356, 8, delegate { m_shareware.ShowAboutDialog(this); });
			NewButton(this, "Register", 437, 8, delegate { m_shareware.ShowRegistrationDialog(this); });

			// The Split group is taller to fit the two size radio buttons at y 48; they share the
			// group box, so checking one clears the other, and Floppy starts checked so a size is
			// always chosen.
			GroupBox split = NewFileGroup("Split", 40, 80, m_splitFile, OnBrowseSplit, OnSplit);
			m_floppy.Text = String.Format("Floppy ({0} bytes)", FileSplitJoin.SizeOfFloppy);
			m_floppy.Checked = true;
			AddTo(split, m_floppy, 8, 48, 200, 24);
			m_cd.Text = String.Format("CD ({0} bytes)", FileSplitJoin.SizeOfCd);
			AddTo(split, m_cd, 216, 48, 200, 24);
			NewFileGroup("Join", 128, 52, m_joinFile, OnBrowseJoin, OnJoin);

			AddTo(this, m_fileLabel, 8, 190, 504, 18);
			AddTo(this, m_totalProgress, 8, 210, 423, 18);
			AddTo(this, m_fileProgress, 8, 232, 423, 18);
			// Cancel stays disabled until SetRunning(true), so FileSplitJoin.Cancel is only
			// reachable while a job runs.
			m_cancel = NewButton(this, "Cancel", 437, 218, delegate { FileSplitJoin.Cancel(); });
			m_cancel.Enabled = false;
			AddTo(this, m_doneList, 8, 260, 504, 152);

			// These events fire on the worker thread that Start creates, so each update is posted
			// to the UI thread; BeginInvoke does not block the worker.
			FileSplitJoin.ProgressChanged += delegate(int totalPercent, int filePercent, int fileIndex, string fileName)
			{
				BeginInvoke((MethodInvoker)delegate
				{
					m_totalProgress.Value = totalPercent;
					m_fileProgress.Value = filePercent;
					m_fileLabel.Text = fileName;
				});
			};
			FileSplitJoin.OutFileDone += delegate(string file)
			{
				BeginInvoke((MethodInvoker)delegate { m_doneList.Items.Add(file); });
			};
			// Counts the use and maybe nags only after the window is on screen, so the dialog has
			// a visible owner.
			Shown += delegate { m_shareware.IncUsageAndShowNagDialog(this); };
		}

		/// <summary>
		/// The trial counter and the registration are kept in the given folder, which is created
		/// when missing.
		/// </summary>
		internal static Shareware CreateShareware(string folder)
		{
			// Does nothing when the folder already exists, so repeated starts reuse the same
			// files.
			Directory.CreateDirectory(folder);
			// "FSJ" is the serial prefix that Register accepts; the tests show a paid serial
			// without it is refused.
			return new Shareware(new SharewareTrial(TRIAL_DAYS, NAG_INTERVAL, Path.Combine(folder, "UsageCount.txt")),
				new SharewareFileStorage(Path.Combine(folder, "Registration.dat")),
				new SharewareEOrder(Application.ProductName, new string[]{"FSJ"}, "", "", "", "", ""));
		}

		/// <summary>
		/// Gives the dialogs a fixed size, no minimize or maximize box and no taskbar entry,
		/// centred on their owner.
		/// </summary>
		internal static void SetUpDialog(Form dialog, string title, int width, int height)
		{
			dialog.Text = title;
			dialog.ClientSize = new Size(width, height);
			dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
			dialog.MaximizeBox = false;
			dialog.MinimizeBox = false;
			dialog.ShowInTaskbar = false;
			dialog.StartPosition = FormStartPosition.CenterParent;
		}

		internal static void AddTo(Control parent, Control control, int x, int y, int width, int height)
		{
			control.SetBounds(x, y, width, height);
			parent.Controls.Add(control);
		}

		internal static Button NewButton(Control parent, string text, int x, int y, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			// A null handler is allowed for buttons that only close a dialog through their
			// DialogResult.
			if (click != null)
				button.Click += click;
			AddTo(parent, button, x, y, 75, 23);
			return button;
		}

		internal static void NewLabel(Control parent, string text, int x, int y, int width, int height)
		{
			Label label = new Label();
			label.Text = text;
			AddTo(parent, label, x, y, width, height);
		}

		/// <summary>
		/// A group with a read-only file box, its Browse button and the button that starts the job.
		/// </summary>
		GroupBox NewFileGroup(string title, int y, int height, TextBox file, EventHandler browse, EventHandler start)
		{
			GroupBox group = new GroupBox();
			group.Text = title;
			AddTo(this, group, 8, y, 504, height);
			file.ReadOnly = true;
			AddTo(group, file, 8, 20, 322, 20);
			NewButton(group, "Browse...", 338, 18, browse);
			m_startButtons.Add(NewButton(group, title, 419, 18, start));
			return group;
		}

		/// <summary>
		/// Split and Join start only for a registered copy or a trial with days left.
		/// </summary>
		bool MayRun()
		{
			// The tests show that DaysLeft is 0 once the trial has run out or its date lies in the
			// future, so such a trial is refused here.
			if (m_shareware.IsRegistered || (m_shareware.IsTrial && m_shareware.DaysLeft > 0))
				return true;
			m_shareware.ShowTrialNagDialog(this);
			return false;
		}

		void SetRunning(bool running)
		{
			foreach (Button button in m_startButtons)
				button.Enabled = !running;
			m_cancel.Enabled = running;
		}

		/// <summary>
		/// Runs the operation off the UI thread, then reports FileSplitJoin.Error or that it is done.
		/// </summary>
		void Start(Operation operation)
		{
			m_doneList.Items.Clear();
			m_totalProgress.Value = 0;
			m_fileProgress.Value = 0;
			// Disabling the start buttons before the thread starts keeps a second click from
			// starting another job while one runs.
			SetRunning(true);
			Thread thread = new Thread(delegate()
			{
				bool done = operation();
				// The worker cannot touch controls, so the result is shown on the UI thread;
				// FileSplitJoin.Error is read only after the operation has returned.
				BeginInvoke((MethodInvoker)delegate
				{
					SetRunning(false);
					if (done)
						MessageBox.Show(this, "Done.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
					else
						MessageBox.Show(this, FileSplitJoin.Error, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				});
			});
			// A background thread does not keep the process alive, so closing the window does not
			// wait for a running job.
			thread.IsBackground = true;
			thread.Start();
		}

		static string BrowseFile(string title)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Title = title;
			// Null tells the callers that the user cancelled, and they then leave their text box
			// unchanged.
			if (dialog.ShowDialog() != DialogResult.OK)
				return null;
			return dialog.FileName;
		}

		void OnBrowseSplit(object sender, EventArgs e)
		{
			string file = BrowseFile("Select the file to split");
			if (file == null)
				return;
			// The length is kept so that Split can tell when another application changed the file.
			m_splitFileSize = new FileInfo(file).Length;
			m_splitFile.Text = file;
		}

		void OnBrowseJoin(object sender, EventArgs e)
		{
			string file = BrowseFile("Select a part file to join");
			if (file != null)
				m_joinFile.Text = file;
		}

		void OnSplit(object sender, EventArgs e)
		{
			if (!MayRun())
				return;
			// Values are copied into locals on the UI thread so that the closure never reads
			// controls from the worker thread.
			string inFile = m_splitFile.Text;
			long inFileSize = m_splitFileSize;
			long size = m_floppy.Checked ? FileSplitJoin.SizeOfFloppy : FileSplitJoin.SizeOfCd;
			// Rounds the part count up: a 2,500-byte file with 1,000-byte parts gives (2500 + 999)
			// / 1000 = 3 parts.
			if ((inFileSize + size - 1) / size > FileSplitJoin.MaxNumberOfParts)
			{
				MessageBox.Show(this, String.Format("This part size would give more than {0} parts. Please choose a larger one.",
					FileSplitJoin.MaxNumberOfParts), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			Start(delegate { return FileSplitJoin.Split(inFile, "", size, inFileSize); });
		}

		void OnJoin(object sender, EventArgs e)
		{
			if (!MayRun())
				return;
			string part = m_joinFile.Text;
			List<string> list = new List<string>();
			List<string> missing = new List<string>();
			// Fills list with the parts that exist and missing with the gaps; the tests show that
			// list is empty when the file has no numeric extension.
			FileSplitJoin.GetSimilarFiles(part, list, missing);
			if (list.Count == 0)
			{
				MessageBox.Show(this, "This is not a part file. Please select one such as name.001.", Text, 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (missing.Count > 0)
			{
				MessageBox.Show(this, String.Format("These parts are missing:\n{0}", String.Join("\n", missing.ToArray())), 
					Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// The part's numeric extension is dropped: a part named a.txt.002 gives a.txt in the
			// same folder, followed by JoinedFileExtension.
			string outFile = Path.Combine(Path.GetDirectoryName(part), Path.GetFileNameWithoutExtension(part))
				+ FileSplitJoin.JoinedFileExtension;
			Start(delegate { return FileSplitJoin.Join(list, outFile); });
		}
	}
}
