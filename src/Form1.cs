/*
 * Main window of a mail-preview program: it keeps up to ten numbered account slots in the registry
 * under HKLM\Software\PPCMCheck, and its toolbar starts list, view and delete jobs on a MailQ.
 * Results come back through the public OnQueryNOEResults and OnQueryEResults methods, which fill
 * the subject tree and the four labels according to a status tag. Two flags, JobInProgress and
 * m_queryEMailsInProgress, stop actions from overlapping. A 250 ms timer waits for a list or
 * delete job to clear the query flag, then selects the first message and asks for its details.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace PPCMCheck
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ToolBar MToolBar;
		private System.Windows.Forms.ToolBarButton ExitButton;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ToolBarButton ListEMButton;
		private System.Windows.Forms.ToolBarButton ViewEMButton;
		private System.Windows.Forms.ToolBarButton SettingsButton;
		private System.Windows.Forms.ToolBarButton AcctUpButton;
		private System.Windows.Forms.ToolBarButton AcctDownButton;
		public System.Windows.Forms.Label DateTimeLabel;
		public System.Windows.Forms.Label SubjectLabel;
		public System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Label SizeLabel;
		public int m_maxDownloadSize = 4950;
		/// <summary>
		/// Shared MaxDownload registry value, loaded and saved with every slot and handed to the
		/// settings dialog as m_maxdn.
		/// </summary>
		public int m_maxDownload = 0; 
		public int sendmsgcnt = 0;
		public System.IO.StreamWriter m_doutfile;
		public string versionstr = "Version 1.42";
		/// <summary>
		/// Terminator stripped from the end of message text in the MessageText: branch; its
		/// three-character length is what gets cut.
		/// </summary>
		const string m_endSequence = ".\r\n";
		/// <summary>
		/// Zero-based slot index, kept in 0..9 by the account buttons and shown one higher in the
		/// window title. Each tree node's Tag stores it, so view and delete only act on nodes
		/// listed for the current slot.
		/// </summary>
		public int m_curracctnum;
		public int m_wordwrap = 0;
		/// <summary>
		/// Set when a list or delete job starts and cleared by the DONEQE:, DONEZERO:, All:,
		/// EXCEPT: and FINICODEQE: results; OnTempTimer polls it.
		/// </summary>
		public bool m_queryEMailsInProgress = false;
		private System.Windows.Forms.Timer m_tempTimer;
		/// <summary>
		/// Body text from the last MessageText: result; the View handler resets it to null after
		/// the viewer closes.
		/// </summary>
		public string m_qmsg;
		/// <summary>
		/// Index of the node selected last, used to restore the selection after dialogs and
		/// cancelled actions.
		/// </summary>
		private int m_currIndex;
		/// <summary>
		/// True while any job runs; toolbar actions and new detail queries are refused while it is
		/// set.
		/// </summary>
		private bool JobInProgress;
		private System.Windows.Forms.ImageList imageList2;
		private System.Windows.Forms.ToolBarButton DeleteEMButton;

		public MailQ m_mailQ;
		public MsgViewForm m_msgViewForm;
		public System.Windows.Forms.TreeView MsgSubjectListBox;
		public string origMailStatus;

		public string m_server = "";
		public string m_username = "";
		public string m_password = "";
		public string m_title = "";

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			JobInProgress = false;
			m_mailQ = new MailQ(this);
			m_queryEMailsInProgress = false;
			m_server = "";
			m_username = "";
			m_password = "";
			m_title = "";
			m_wordwrap = 0;

			const float highResDpi = 192.0F;
			// 192 is twice the 96 DPI design scale, so double-density screens get the 32x32
			// imageList2. Both lists share one index order, which differs from the button order
			// (Exit uses image 3, Settings image 4).
			if (this.CurrentAutoScaleDimensions.Height == highResDpi) {
				MToolBar.ImageList = imageList2;
				this.ListEMButton.ImageIndex = 0;
				this.ViewEMButton.ImageIndex = 1;
				this.DeleteEMButton.ImageIndex = 2;
				this.SettingsButton.ImageIndex = 4;
				this.ExitButton.ImageIndex = 3;
				this.AcctUpButton.ImageIndex = 5;
				this.AcctDownButton.ImageIndex = 6;
			}
			else {
				MToolBar.ImageList = imageList1;
				this.ListEMButton.ImageIndex = 0;
				this.ViewEMButton.ImageIndex = 1;
				this.DeleteEMButton.ImageIndex = 2;
				this.SettingsButton.ImageIndex = 4;
				this.ExitButton.ImageIndex = 3;
				this.AcctUpButton.ImageIndex = 5;
				this.AcctDownButton.ImageIndex = 6;
			}

		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.SubjectLabel = new System.Windows.Forms.Label();
			this.DateTimeLabel = new System.Windows.Forms.Label();
			this.MsgSubjectListBox = new System.Windows.Forms.TreeView();
			this.imageList1 = new System.Windows.Forms.ImageList();
			this.MToolBar = new System.Windows.Forms.ToolBar();
			this.ListEMButton = new System.Windows.Forms.ToolBarButton();
			this.ViewEMButton = new System.Windows.Forms.ToolBarButton();
			this.DeleteEMButton = new System.Windows.Forms.ToolBarButton();
			this.SettingsButton = new System.Windows.Forms.ToolBarButton();
			this.ExitButton = new System.Windows.Forms.ToolBarButton();
			this.AcctUpButton = new System.Windows.Forms.ToolBarButton();
			this.AcctDownButton = new System.Windows.Forms.ToolBarButton();
			this.SizeLabel = new System.Windows.Forms.Label();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.imageList2 = new System.Windows.Forms.ImageList();
			this.SuspendLayout();
			// 
			// SubjectLabel
			// 
			this.SubjectLabel.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.SubjectLabel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.SubjectLabel.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.SubjectLabel.Location = new System.Drawing.Point(0, 225);
			this.SubjectLabel.Name = "SubjectLabel";
			this.SubjectLabel.Size = new System.Drawing.Size(240, 14);
			this.SubjectLabel.Text = "PPCMCheck";
			this.SubjectLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// DateTimeLabel
			// 
			this.DateTimeLabel.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.DateTimeLabel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.DateTimeLabel.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.DateTimeLabel.Location = new System.Drawing.Point(0, 239);
			this.DateTimeLabel.Name = "DateTimeLabel";
			this.DateTimeLabel.Size = new System.Drawing.Size(240, 14);
			this.DateTimeLabel.Text = "Version 1.11";
			this.DateTimeLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// MsgSubjectListBox
			// 
			this.MsgSubjectListBox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right;
			this.MsgSubjectListBox.CheckBoxes = true;
			this.MsgSubjectListBox.Location = new System.Drawing.Point(0, 21);
			this.MsgSubjectListBox.Name = "MsgSubjectListBox";
			this.MsgSubjectListBox.ShowLines = false;
			this.MsgSubjectListBox.ShowPlusMinus = false;
			this.MsgSubjectListBox.ShowRootLines = false;
			this.MsgSubjectListBox.Size = new System.Drawing.Size(240, 202);
			this.MsgSubjectListBox.TabIndex = 0;
			this.MsgSubjectListBox.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.MsgSubjectListBox_AfterSelect);
			// 
			// imageList1
			// 
			this.imageList1.Images.Clear();
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource4"))));
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource5"))));
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource6"))));
			// 
			// MToolBar
			// 
			this.MToolBar.Buttons.Add(this.ListEMButton);
			this.MToolBar.Buttons.Add(this.ViewEMButton);
			this.MToolBar.Buttons.Add(this.DeleteEMButton);
			this.MToolBar.Buttons.Add(this.SettingsButton);
			this.MToolBar.Buttons.Add(this.ExitButton);
			this.MToolBar.Buttons.Add(this.AcctUpButton);
			this.MToolBar.Buttons.Add(this.AcctDownButton);
			this.MToolBar.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.MToolBar.ImageList = this.imageList1;
			this.MToolBar.Name = "MToolBar";
			this.MToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.MToolBar_ButtonClick);
			// 
			// ListEMButton
			// 
			this.ListEMButton.ImageIndex = 0;
			this.ListEMButton.ToolTipText = "Query server";
			// 
			// ViewEMButton
			// 
			this.ViewEMButton.ImageIndex = 1;
			this.ViewEMButton.ToolTipText = "View email ...";
			// 
			// DeleteEMButton
			// 
			this.DeleteEMButton.ImageIndex = 2;
			this.DeleteEMButton.ToolTipText = "Delete checked emails";
			// 
			// SettingsButton
			// 
			this.SettingsButton.ImageIndex = 4;
			this.SettingsButton.ToolTipText = "Settings ...";
			// 
			// ExitButton
			// 
			this.ExitButton.ImageIndex = 3;
			this.ExitButton.ToolTipText = "Close Application";
			// 
			// AcctUpButton
			// 
			this.AcctUpButton.ImageIndex = 5;
			this.AcctUpButton.ToolTipText = "Scroll up account list";
			// 
			// AcctDownButton
			// 
			this.AcctDownButton.ImageIndex = 6;
			this.AcctDownButton.ToolTipText = "Scroll down account list";
			// 
			// SizeLabel
			// 
			this.SizeLabel.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.SizeLabel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.SizeLabel.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.SizeLabel.Location = new System.Drawing.Point(0, 253);
			this.SizeLabel.Name = "SizeLabel";
			this.SizeLabel.Size = new System.Drawing.Size(240, 14);
			this.SizeLabel.Text = "(c) Copyright 2003-2006 by Sample Author";
			this.SizeLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// StatusLabel
			// 
			this.StatusLabel.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.StatusLabel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.StatusLabel.ForeColor = System.Drawing.SystemColors.HighlightText;
			this.StatusLabel.Location = new System.Drawing.Point(0, 4);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(240, 16);
			this.StatusLabel.Text = "PPCMCheck mail preview program";
			this.StatusLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// imageList2
			// 
			this.imageList2.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList2.Images.Clear();
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource7"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource8"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource9"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource10"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource11"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource12"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource13"))));
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F,96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
			this.ClientSize = new System.Drawing.Size(240, 296);
			this.Controls.Add(this.StatusLabel);
			this.Controls.Add(this.SubjectLabel);
			this.Controls.Add(this.DateTimeLabel);
			this.Controls.Add(this.SizeLabel);
			this.Controls.Add(this.MsgSubjectListBox);
			this.Controls.Add(this.MToolBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form1";
			this.Text = "PPCMCheck";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyUp);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			DateTimeLabel.Text = versionstr;
			// The default slot must be known before LoadSettings so that the last-saved account is
			// the one loaded.
			m_curracctnum = GetDefaultAcctOnLoad();
			LoadSettings(m_curracctnum);
			// Slot 0 with title "Work" gives the caption "[1] Work".
			this.Text = "[" + (m_curracctnum + 1) + "] " + m_title;
			if ((m_title != null) && (m_title.Length > 0))
				StatusLabel.Text = m_title;
			else
				StatusLabel.Text = "PPCMCheck mail preview program";
		}

		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
		}
		
		/// <summary>
		/// Returns the DefaultAcct slot number. Any failure, such as a missing key or a non-numeric
		/// value, returns 0. The value is not range-checked.
		/// </summary>
		public int GetDefaultAcctOnLoad() 
		{
			int retval = 0;
			string DefaultAccount = "";
			string sDefaultAcct = "DefaultAcct";
			string RegPath = "Software\\PPCMCheck";

			try {
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
				rk = rk.OpenSubKey(RegPath);
				DefaultAccount = (String)rk.GetValue(sDefaultAcct);
				// Convert.ToInt32 turns a null string into 0, so a missing DefaultAcct value also
				// yields slot 0.
				retval = Convert.ToInt32(DefaultAccount);
				rk.Close();
			}
			catch (Exception) {
				return(0);
			}
			return(retval);
		}
		
		/// <summary>
		/// Reads the given account slot from HKLM\Software\PPCMCheck. If the key is absent, the
		/// exception is swallowed and the fields keep their previous values; a value missing from
		/// the slot reads as empty. A password saved by SaveSettings is unprotected, a plain one is
		/// read as it is. Wordwrap and MaxDownload are shared by all slots; a missing value
		/// converts to 0.
		/// </summary>
		public void LoadSettings(int snum)
		{
			string RegPath = "Software\\PPCMCheck";
			string sServer = "Server" + snum.ToString();
			string sUsername = "Username" + snum.ToString();
			string sPassword = "Password" + snum.ToString();
			string sTitle = "Title" + snum.ToString();
			string sWordwrap = "Wordwrap";
			string sMaxDownload = "MaxDownload";
			string retparam = "";
			
			//Get the value from the reg entry, assign to local variable.
			try {
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
				rk = rk.OpenSubKey(RegPath);
				m_server = (String)rk.GetValue(sServer, "");
				m_username = (String)rk.GetValue(sUsername, "");
				object password = rk.GetValue(sPassword, "");
				// If Unprotect throws, the catch skips the title, wordwrap and max-download reads,
				// so those keep the values they had before the call.
				m_password = (password is byte[]) ? System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect((byte[])password, null, System.Security.Cryptography.DataProtectionScope.CurrentUser)) : (String)password;
				m_title = (String)rk.GetValue(sTitle, "");
				retparam = (String)rk.GetValue(sWordwrap);
				m_wordwrap = Convert.ToInt32(retparam);	
				retparam = (String)rk.GetValue(sMaxDownload);
				m_maxDownload = Convert.ToInt32(retparam);	
				rk.Close();
			}
			catch (Exception) {
			}
		}
		
		/// <summary>
		/// Writes the slot and records it as the default account. Server, user name, password and
		/// title are stored per slot, the password protected for the current user, while Wordwrap
		/// and MaxDownload are written to the shared values.
		/// </summary>
		public void SaveSettings(int snum)
		{
			string CurrVers = "Software";
			string RegPath = "PPCMCheck";
			string sServer = "Server" + snum.ToString();
			string sUsername = "Username" + snum.ToString();
			string sPassword = "Password" + snum.ToString();
			string sTitle = "Title" + snum.ToString();
			string sWordwrap = "Wordwrap";
			string sDefaultAcct = "DefaultAcct";
			string sMaxDownload = "MaxDownload";
			
			try {
				// Opens HKLM\Software for writing; CreateSubKey then opens or creates PPCMCheck.
				// Any failure is swallowed and nothing is reported.
				Microsoft.Win32.RegistryKey rsoftkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrVers, true);
				Microsoft.Win32.RegistryKey rkey = rsoftkey.CreateSubKey(RegPath);
				// Written on every save, so the slot saved last is the one opened at the next
				// start; account switching relies on this.
				rkey.SetValue(sDefaultAcct, snum.ToString());
				rkey.SetValue(sServer, m_server);
				rkey.SetValue(sUsername, m_username);
				// CurrentUser scope means only the same Windows user can unprotect it. It is
				// stored as a byte array, which is how LoadSettings tells it apart from a plain
				// string.
				rkey.SetValue(sPassword, System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(m_password), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
				rkey.SetValue(sTitle, m_title);
				rkey.SetValue(sWordwrap, m_wordwrap.ToString());
				rkey.SetValue(sMaxDownload, m_maxDownload.ToString());
				rkey.Close();
				rsoftkey.Close();
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// num picks the label: -1 clears all four, 0 to 3 write statuslab into Status, Subject,
		/// DateTime or Size. The other three text parameters are never read, and any other num only
		/// repaints.
		/// </summary>
		public void DebugOut(int num, string statuslab, string subjectlab, string dtlab, string sizelab)
		{
			switch(num){
			case -1:
				StatusLabel.Text = "";
				SubjectLabel.Text = "";
				DateTimeLabel.Text = "";
				SizeLabel.Text = "";
				this.Update();
				break;
			case 0:
				StatusLabel.Text = "";
				StatusLabel.Text = statuslab;
				StatusLabel.Update();
				break;
			case 1:
				SubjectLabel.Text = "";
				SubjectLabel.Text = statuslab;
				SubjectLabel.Update();
				break;
			case 2:
				DateTimeLabel.Text = "";
				DateTimeLabel.Text = statuslab;
				DateTimeLabel.Update();
				break;
			case 3:
				SizeLabel.Text = "";
				SizeLabel.Text = statuslab;
				SizeLabel.Update();
				break;
			}
			this.Update();
		}

		/// <summary>
		/// Must run before DebugToFile or DebugFileClose, since m_doutfile is null until then. The
		/// relative file is overwritten each time.
		/// </summary>
		public void DebugFileOpen()
		{
			m_doutfile = new System.IO.StreamWriter("debugoutp.txt");
		}

		public void DebugFileClose()
		{
			m_doutfile.Close();
		}

		public void DebugToFile(string label, string dbgdata)
		{
			// Each entry is a divider line followed by "label: data".
			string divider = "++++++++++";
			string dbgout = label + ": " + dbgdata;
			m_doutfile.WriteLine(divider);
			m_doutfile.WriteLine(dbgout);
		}

		private void Error( string error )
		{
		}

		private void Status( int MsgNumber, int MsgSize, int RetrMsgSize )
		{
		}

		private void Complete()
		{
		}

		/// <summary>
		/// For "+OK 3 1200", Substring(4) is "3 1200", its last space is at index 1, so
		/// Substring(4, 1) is "3" and the label shows "Title  3 msg(s)". Any reply not starting
		/// "+OK " is shown as it is. The string needs at least four characters.
		/// </summary>
		public void OnQueryNOEResults(string qresult)
		{
			if(qresult.Substring(0, 4) == "+OK "){
				if(m_title != null)
					StatusLabel.Text = m_title + "  " + qresult.Substring(4, qresult.Substring(4).LastIndexOf(" ")) + " msg(s)";
				else
					StatusLabel.Text = qresult.Substring(4, qresult.Substring(4).LastIndexOf(" ")) + " msg(s)";
			}
			else
				StatusLabel.Text = qresult;
		}

		/// <summary>
		/// Dispatches on the status tag; each tag is checked separately, and subject, from,
		/// datetime, size and attachm are read only by the branches that use them.
		/// </summary>
		public void OnQueryEResults(string status, string subject, string from, string datetime, string size, bool attachm)
		{
			if(status == "Clear:"){
				MsgSubjectListBox.Nodes.Clear();
			}
			if(status == "From:"){
				// One node per message, tagged with the slot it was listed under so the View and
				// Delete checks can match it.
				TreeNode node = MsgSubjectListBox.Nodes.Add(from);
				node.Tag = m_curracctnum;
				MsgSubjectListBox.Update();
			}
			// End of a listing: the tree is re-enabled, the first node selected, and both busy
			// flags cleared.
			if(status == "All:"){
				MsgSubjectListBox.Enabled = true;
				if(MsgSubjectListBox.Nodes.Count > 0){
					MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[0];
				}
				MsgSubjectListBox.Focus();
				JobInProgress = false;
				m_queryEMailsInProgress = false;
			}
			if(status == "QueryAll:"){
				// All three fields empty restores the banner texts; otherwise the selected
				// message's subject, date and size are shown.
				if((subject.Length == 0) && (datetime.Length == 0) && (size.Length == 0)){
					SubjectLabel.Text = "PPCMCheck";
					DateTimeLabel.Text = versionstr;
					SizeLabel.Text = "Copyright 2003-2006 by Sample Author";
					MsgSubjectListBox.Enabled = true;
					JobInProgress = false;
				}
				else{
					SubjectLabel.Text = subject;
					DateTimeLabel.Text = datetime;
					SizeLabel.Text = size + " bytes";
					MsgSubjectListBox.Enabled = true;
					JobInProgress = false;
				}
			}
			// Failure path: clears both flags, all labels and the list, leaving the tree's Enabled
			// state as it was.
			if(status == "EXCEPT:"){
				JobInProgress = false;
				m_queryEMailsInProgress = false;
				StatusLabel.Text = "";
				SubjectLabel.Text = "";
				DateTimeLabel.Text = "";
				SizeLabel.Text = "";
				MsgSubjectListBox.Nodes.Clear();
			}
			if(status == "DONEQE:"){
				JobInProgress = false;
				m_queryEMailsInProgress = false;
			}
			if(status == "DONEZERO:"){
				JobInProgress = false;
				m_queryEMailsInProgress = false;
				MsgSubjectListBox.Enabled = true;
			}
			if(status == "MessageText:"){
				// Drops the first line, which is the server's status line, and then the trailing
				// ".\r\n" terminator. A report without a status line (MailQ's "Error!") is shown
				// as it is.
				int eol = subject.IndexOf("\r\n");
				// For "+OK 120 octets\r\nHello\r\n.\r\n", mtemp is "Hello\r\n.\r\n" and cutting
				// three characters leaves "Hello\r\n".
				string mtemp = subject.Substring(eol + 2);
				m_qmsg = eol < 0 ? subject : mtemp.Substring(0, mtemp.Length - m_endSequence.Length);
			}
			// Final result of a job: subject carries the status text for StatusLabel, and the list
			// is cleared.
			if(status == "FINICODEQE:") {
				JobInProgress = false;
				m_queryEMailsInProgress = false;
				MsgSubjectListBox.Enabled = true;
				MsgSubjectListBox.Nodes.Clear();
				StatusLabel.Text = subject;
				SubjectLabel.Text = "PPCMCheck";
				DateTimeLabel.Text = versionstr;
				SizeLabel.Text = "Copyright 2003-2006 by Sample Author";
				MsgSubjectListBox.Enabled = true;
			}
		}

		private void MsgSubjectListBox_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// While a job runs, no detail query starts; the node just chosen stays selected and
			// focused.
			m_currIndex = e.Node.Index;
			if(JobInProgress){
				MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[m_currIndex];
				MsgSubjectListBox.Focus();
				return;
			}
			// Asks MailQ for details of the message at this zero-based index.
			m_mailQ.QuerySelectedItemInfo(e.Node.Index);
		}

		private void MToolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if(e.Button == ListEMButton){
				if(!JobInProgress && !m_queryEMailsInProgress && MsgSubjectListBox.Enabled){
					// All four account settings must be non-empty before a listing is started.
					if((m_title.Length > 0) && (m_server.Length > 0) && (m_username.Length > 0) && (m_password.Length > 0)){
						m_queryEMailsInProgress = true;
						JobInProgress = true;
						MsgSubjectListBox.Nodes.Clear();
						MsgSubjectListBox.Enabled = false;
						StatusLabel.Text = "Querying .....";
						SubjectLabel.Text = "";
						DateTimeLabel.Text = "";
						SizeLabel.Text = "";
						this.Update();
						// A new timer is made for each job; OnTempTimer disposes it once the query
						// flag clears.
						m_tempTimer = new System.Windows.Forms.Timer();
						m_tempTimer.Tick += new System.EventHandler(this.OnTempTimer);
						m_tempTimer.Interval = 250;
						m_tempTimer.Enabled = true;
						m_mailQ.QueryEMails(m_server, m_username, m_password);
					}
					else{
						MessageBox.Show( "You must enter proper mail account settings.", "Attention!" );
						if(MsgSubjectListBox.Nodes.Count > 0){
							MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[m_currIndex];
						}
						MsgSubjectListBox.Focus();
					}
				}
			}
			if(e.Button == ViewEMButton){
				if(!JobInProgress && MsgSubjectListBox.Nodes.Count > 0){
					// Viewing is allowed only when the selected node belongs to the current slot.
					if((int)MsgSubjectListBox.SelectedNode.Tag == m_curracctnum){
						JobInProgress = true;
						origMailStatus = StatusLabel.Text;
						StatusLabel.Text = "Querying .....";
						MsgSubjectListBox.Enabled = false;

						// The modal viewer gets this form and the index. ShowDialog blocks until
						// it closes, and the list, selection and flag are restored afterwards.
						m_msgViewForm = new MsgViewForm();
						m_msgViewForm.m_index = m_currIndex;
						m_msgViewForm.m_poppa = this;
						m_msgViewForm.m_wordwrap = m_wordwrap;
						m_msgViewForm.TBarTextBox.Text = "Querying .....";
						m_msgViewForm.WindowState = FormWindowState.Maximized;
						m_msgViewForm.ShowDialog();
						m_msgViewForm.Dispose();
						m_qmsg = null;
						MsgSubjectListBox.Enabled = true;
						MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[m_currIndex];
						MsgSubjectListBox.Focus();
						JobInProgress = false;
					}
					else{
						MsgSubjectListBox.Focus();
					}
				}
			}
			if(e.Button == DeleteEMButton){
				if(!JobInProgress){
					if((MsgSubjectListBox.Nodes.Count > 0) && ((int)MsgSubjectListBox.SelectedNode.Tag == m_curracctnum)){
						if(MsgSubjectListBox.Nodes.Count > 0){
							ArrayList msgsdld = new ArrayList();
							// Checked nodes become 1-based message numbers: checking the first and
							// third nodes gives [1, 3].
							for(int ii=0; ii < MsgSubjectListBox.Nodes.Count; ii++){
								if(MsgSubjectListBox.Nodes[ii].Checked == true)
									msgsdld.Add(ii+1);
							}
							if(msgsdld.Count > 0){
								// Button2 makes Cancel the default, so pressing Enter does not
								// delete.
								DialogResult dr = MessageBox.Show("Press OK to delete the file(s) or Cancel to abort the operation.", 
									"Are you sure ... ?", 
									MessageBoxButtons.OKCancel, 
									MessageBoxIcon.Question,
									MessageBoxDefaultButton.Button2);
								if( dr == DialogResult.Cancel ){
									if(MsgSubjectListBox.Nodes.Count > 0){
										MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[m_currIndex];
									}
									MsgSubjectListBox.Focus();
								}
								else{
									JobInProgress = true;
									StatusLabel.Text = "Querying .....";
									SubjectLabel.Text = "";
									DateTimeLabel.Text = "";
									SizeLabel.Text = "";
									// The list is emptied now; once the job clears the query flag,
									// OnTempTimer selects the first node of whatever list the job
									// produces.
									MsgSubjectListBox.Nodes.Clear();
									this.Update();
									MsgSubjectListBox.Enabled = false;
									m_queryEMailsInProgress = true;
									m_tempTimer = new System.Windows.Forms.Timer();
									m_tempTimer.Tick += new System.EventHandler(this.OnTempTimer);
									m_tempTimer.Interval = 250;
									m_tempTimer.Enabled = true;
									m_mailQ.DeleteMsgs(m_server, m_username, m_password, msgsdld);
								}
							}
							else{
								MessageBox.Show( "No email(s) are checked for deletion!", "Attention!" );
								if(MsgSubjectListBox.Nodes.Count > 0){
									MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[m_currIndex];
								}
								MsgSubjectListBox.Focus();
							}
						}
					}
					else{
						MsgSubjectListBox.Focus();
					}
				}
			}
			if(e.Button == ExitButton){
				if (!JobInProgress){
					DialogResult dr = MessageBox.Show("Press OK to close the application or Cancel to abort the operation.", 
						"Are you sure ... ?", 
						MessageBoxButtons.OKCancel, 
						MessageBoxIcon.Question,
						MessageBoxDefaultButton.Button2);
					if( dr == DialogResult.OK ){
						this.Close();
					}
				}
			}
			if(e.Button == SettingsButton){
				// The selected index is captured first so the same row can be reselected after the
				// dialog.
				int currit = -1;
				if(MsgSubjectListBox.Nodes.Count > 0){
					currit = MsgSubjectListBox.SelectedNode.Index;
				}
				SettingsDlg myDialog = new SettingsDlg(this);
				myDialog.m_server = m_server;
				myDialog.m_username = m_username;
				myDialog.m_password = m_password;
				myDialog.m_title = m_title;
				myDialog.m_wordwrap = m_wordwrap;
				myDialog.m_curracctnum = m_curracctnum;
				myDialog.m_maxdn = m_maxDownload;
				// Whatever the form's fields hold after the modal dialog closes is written to the
				// current slot and recorded as the default.
				myDialog.ShowDialog();
				myDialog.Dispose();
				this.Text = "[" + (m_curracctnum + 1) + "] " + m_title;
				if((m_title != null) && (m_title.Length > 0))
					StatusLabel.Text = m_title;
				else
					StatusLabel.Text = "";
				SaveSettings(m_curracctnum);
				if(currit >= 0){
					MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[currit];
					MsgSubjectListBox.Focus();
				}
			}
			if(e.Button == AcctUpButton){
				// Slots run from 0 to 9. The next slot is loaded and saved; if it has no title,
				// the code steps back and saves the previous slot, so an empty slot cannot be
				// reached upward. For example, from slot 2 with slot 3 untitled: slot 3's empty
				// values are written, then slot 2 is reloaded and made the default again.
				if(m_curracctnum < 9){
					this.clearAccount();
					m_curracctnum = m_curracctnum + 1;
					this.LoadSettings(m_curracctnum);
					this.Text = "[" + (m_curracctnum + 1) + "] " + m_title;
					if((m_title != null) && (m_title.Length > 0))
						StatusLabel.Text = m_title;
					else
						StatusLabel.Text = "";
					this.SaveSettings(m_curracctnum);
					if((m_title == null) || (m_title.Length == 0)){
						this.clearAccount();
						m_curracctnum = m_curracctnum - 1;
						this.LoadSettings(m_curracctnum);
						this.Text = "[" + (m_curracctnum + 1) + "] " + m_title;
						if((m_title != null) && (m_title.Length > 0))
							StatusLabel.Text = m_title;
						else
							StatusLabel.Text = "";
						this.SaveSettings(m_curracctnum);
					}
				}
			}
			if(e.Button == AcctDownButton){
				// Going down has no title check, so any lower slot can be reached.
				if(m_curracctnum > 0){
					this.clearAccount();
					m_curracctnum = m_curracctnum - 1;
					this.LoadSettings(m_curracctnum);
					this.Text = "[" + (m_curracctnum + 1) + "] " + m_title;
					if((m_title != null) && (m_title.Length > 0))
						StatusLabel.Text = m_title;
					else
						StatusLabel.Text = "";
					this.SaveSettings(m_curracctnum);
				}
			}
		}

		private void Form1_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		/// <summary>
		/// Runs every 250 ms. Once the query flag is clear, it selects and queries the first node
		/// if there is one, then disposes the timer. Exceptions are swallowed.
		/// </summary>
		private void OnTempTimer(object sender, System.EventArgs e)
		{
			try{
				if(m_queryEMailsInProgress == false){
					if(MsgSubjectListBox.Nodes.Count > 0){
						MsgSubjectListBox.Enabled = true;
						MsgSubjectListBox.SelectedNode = MsgSubjectListBox.Nodes[0];
						MsgSubjectListBox.Focus();
						m_mailQ.QuerySelectedItemInfo(0);
					}
					m_tempTimer.Dispose();
				}
			} 
			catch (Exception) {
			}
		}
	
		/// <summary>
		/// Resets both flags, empties the list and restores the banner texts; it runs before every
		/// slot change so nodes from the old account vanish.
		/// </summary>
		public void clearAccount()
		{
			m_queryEMailsInProgress = false;
			JobInProgress = false;
			MsgSubjectListBox.Nodes.Clear();
			MsgSubjectListBox.Enabled = true;
			StatusLabel.Text = "";
			SubjectLabel.Text = "PPCMCheck";
			DateTimeLabel.Text = versionstr;
			SizeLabel.Text = "Copyright 2003-2006 by Sample Author";
			this.Update();
		}
	}
}
