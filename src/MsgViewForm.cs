/*
 * Shows the text of one mail message in a maximized window and lets the user wrap, copy or save
 * it. On load it applies the m_wordwrap setting, then starts two 100 ms timers. The first fires
 * once and asks the parent form's mail queue to fetch the message at m_index with the parent's
 * server and login. The second polls the parent's m_qmsg until it is non-null, then fills the text
 * box, the title and the read-only bar. m_poppa and m_index must be set before the form loads.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace PPCMCheck
{
	public class MsgViewForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox MsgViewTextBox;
		private System.Windows.Forms.CheckBox WordWrapCheckBox;
		public Form1 m_poppa;
		public int m_index;
		/// <summary>
		/// Only the value 1 turns wrapping on at load; toggling the checkbox later does not write
		/// back here.
		/// </summary>
		public int m_wordwrap = 0;
		private System.Windows.Forms.Button SaveToFileButton;
		private System.Windows.Forms.SaveFileDialog SaveFileDlg;
		private System.Windows.Forms.ContextMenu MsgContextMenu;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.Timer m_timer;
		private System.Windows.Forms.Timer m_qtimer;
		private System.Windows.Forms.Button CloseButton;
		public System.Windows.Forms.TextBox TBarTextBox;
		private string m_ts = "";

		public MsgViewForm()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.MsgViewTextBox = new System.Windows.Forms.TextBox();
			this.MsgContextMenu = new System.Windows.Forms.ContextMenu();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.SaveToFileButton = new System.Windows.Forms.Button();
			this.WordWrapCheckBox = new System.Windows.Forms.CheckBox();
			this.SaveFileDlg = new System.Windows.Forms.SaveFileDialog();
			this.CloseButton = new System.Windows.Forms.Button();
			this.TBarTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// MsgViewTextBox
			// 
			this.MsgViewTextBox.ContextMenu = this.MsgContextMenu;
			this.MsgViewTextBox.Location = new System.Drawing.Point(2, 2);
			this.MsgViewTextBox.Multiline = true;
			this.MsgViewTextBox.Name = "MsgViewTextBox";
			this.MsgViewTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.MsgViewTextBox.Size = new System.Drawing.Size(236, 264);
			this.MsgViewTextBox.TabIndex = 4;
			this.MsgViewTextBox.WordWrap = false;
			this.MsgViewTextBox.TextChanged += new System.EventHandler(this.MsgViewTextBox_TextChanged);
			this.MsgViewTextBox.Validated += new System.EventHandler(this.MsgViewTextBox_Validated);
			// 
			// MsgContextMenu
			// 
			this.MsgContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						   this.menuItem3});
			this.MsgContextMenu.Popup += new System.EventHandler(this.contextMenu1_Popup);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "Copy selected to clipboard";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// SaveToFileButton
			// 
			this.SaveToFileButton.Location = new System.Drawing.Point(2, 292);
			this.SaveToFileButton.Name = "SaveToFileButton";
			this.SaveToFileButton.Size = new System.Drawing.Size(88, 20);
			this.SaveToFileButton.TabIndex = 3;
			this.SaveToFileButton.Text = "Save to file...";
			this.SaveToFileButton.Click += new System.EventHandler(this.SaveToFileButton_Click);
			// 
			// WordWrapCheckBox
			// 
			this.WordWrapCheckBox.Location = new System.Drawing.Point(148, 294);
			this.WordWrapCheckBox.Name = "WordWrapCheckBox";
			this.WordWrapCheckBox.Size = new System.Drawing.Size(89, 20);
			this.WordWrapCheckBox.TabIndex = 2;
			this.WordWrapCheckBox.Text = "WordWrap";
			this.WordWrapCheckBox.CheckStateChanged += new System.EventHandler(this.WordWrapCheckBox_CheckStateChanged);
			// 
			// SaveFileDlg
			// 
			this.SaveFileDlg.FileName = "doc1";
			// 
			// CloseButton
			// 
			this.CloseButton.Location = new System.Drawing.Point(94, 292);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(50, 20);
			this.CloseButton.TabIndex = 1;
			this.CloseButton.Text = "Close";
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// TBarTextBox
			// 
			this.TBarTextBox.Location = new System.Drawing.Point(2, 269);
			this.TBarTextBox.Name = "TBarTextBox";
			this.TBarTextBox.ReadOnly = true;
			this.TBarTextBox.Size = new System.Drawing.Size(236, 21);
			this.TBarTextBox.TabIndex = 0;
			this.TBarTextBox.WordWrap = false;
			// 
			// MsgViewForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 317);
			this.ControlBox = false;
			this.Controls.Add(this.TBarTextBox);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.WordWrapCheckBox);
			this.Controls.Add(this.SaveToFileButton);
			this.Controls.Add(this.MsgViewTextBox);
			this.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Location = new System.Drawing.Point(0, 0);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MsgViewForm";
			this.Text = "Message";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.MsgViewForm_Paint);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MsgViewForm_Closing);
			this.Load += new System.EventHandler(this.MsgViewForm_Load);
			this.ResumeLayout(false);
		}
		#endregion

		public void SetMsgText(string text)
		{
			MsgViewTextBox.Text = text;
		}

		private void MsgViewForm_Load(object sender, System.EventArgs e)
		{
			if (m_wordwrap == 1) 
			{
				WordWrapCheckBox.Checked = true;
				MsgViewTextBox.WordWrap = true;
			}
			else 
			{
				WordWrapCheckBox.Checked = false;
				MsgViewTextBox.WordWrap = false;
			}

			this.Text = "Querying .....";

			// The fetch runs from this timer's first tick, after Load has returned, rather than
			// inside Load.
			m_qtimer = new System.Windows.Forms.Timer();
			m_qtimer.Interval = 100;
			m_qtimer.Tick += new EventHandler(this.OnQTimer);
			m_qtimer.Enabled = true;


			m_timer = new System.Windows.Forms.Timer();
			m_timer.Interval = 100;
			m_timer.Tick += new EventHandler(this.OnTimer);
			m_timer.Enabled = true;
		}

		private void OnQTimer(object sender, EventArgs e)
		{
			// Disposing the timer on its first tick makes the fetch a one-shot call.
			m_qtimer.Dispose();
			m_poppa.m_mailQ.GetMessageText(m_poppa.m_server, m_poppa.m_username, m_poppa.m_password, m_index);
		}

		/// <summary>
		/// Ticks every 100 ms and does nothing while m_qmsg is null, so it keeps polling until text
		/// arrives or the form closes.
		/// </summary>
		private void OnTimer(Object sender, EventArgs e)
		{
			// Look for message text
			if (m_poppa.m_qmsg != null)
			{
				m_timer.Dispose();
				SetMsgText(m_poppa.m_qmsg);
				this.Text = m_poppa.MsgSubjectListBox.SelectedNode.Text;
				TBarTextBox.Text = m_poppa.SubjectLabel.Text;
			}
		}

		private void MsgViewTextBox_Validated(object sender, System.EventArgs e)
		{
		
		}

		private void MsgViewForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{		
		}

		private void MsgViewForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing stops polling, restores the parent's saved status text and tells the mail
			// queue to stop.
			m_timer.Dispose();
			m_poppa.StatusLabel.Text = m_poppa.origMailStatus;
			m_poppa.m_mailQ.KillNow();
		}

		private void WordWrapCheckBox_CheckStateChanged(object sender, System.EventArgs e)
		{
			if (WordWrapCheckBox.Checked == true) MsgViewTextBox.WordWrap = true;
			else MsgViewTextBox.WordWrap = false;
		}

		private void SaveToFileButton_Click(object sender, System.EventArgs e)
		{
			SaveFileDlg.FileName = "Email1.txt";
			SaveFileDlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
			// Index 1 is the first filter entry, the text-file filter.
			SaveFileDlg.FilterIndex = 1;

			if (SaveFileDlg.ShowDialog() == DialogResult.OK)
			{
				string fn = SaveFileDlg.FileName;
				// This constructor overwrites an existing file and writes UTF-8.
				System.IO.StreamWriter sw = new System.IO.StreamWriter(fn);
				sw.Write(MsgViewTextBox.Text);
				sw.Close();
			}
		}

		private void MsgViewTextBox_TextChanged(object sender, System.EventArgs e)
		{
		
		}

		private void contextMenu1_Popup(object sender, System.EventArgs e)
		{
		
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			// An empty selection leaves the clipboard unchanged.
			if (MsgViewTextBox.SelectedText.Length > 0) 
			{
				Clipboard.SetDataObject(MsgViewTextBox.SelectedText);
			}
		}

		private void CloseButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
