/*
 * Edits one of nine numbered mail accounts and copies the edited values into fields of the owning
 * Form1. The owner's SaveSettings and LoadSettings store or fetch an account by zero-based index.
 * The public m_ fields must be set before the form loads, because Load copies them into the
 * controls. The spin box (1 to 9) maps to index Value-1, and changing it reloads that account
 * through the owner. Save and Delete write the fields back to the owner and call SaveSettings,
 * while Close only records the current index on the owner.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace PPCMCheck
{
	/// <summary>
	/// Dialog for editing the mail account settings.
	/// </summary>
	public class SettingsDlg : System.Windows.Forms.Form
	{

		/// <summary>
		/// For both flags, 1 means the check box is ticked; Load treats any other value as
		/// unticked.
		/// </summary>
		public int m_wordwrap;
		/// <summary>
		/// Zero-based account index, always the spin box value minus one.
		/// </summary>
		public int m_curracctnum;
		public int m_maxdn;

		/// <summary>
		/// Set true by Save and false by Close.
		/// </summary>
		public bool M_SAVED;
		public string m_server="";
		public string m_username="";
		public string m_password="";
		public string m_title="";
		private Form1 m_papa;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.CheckBox WordWrapCheckBox;
		private System.Windows.Forms.Button SaveSetttingsButton;
		private System.Windows.Forms.TextBox ServerTextBox;
		private System.Windows.Forms.TextBox UsernameTextBox;
		private System.Windows.Forms.TextBox PasswordTextBox;
		private System.Windows.Forms.ToolBar toolBar1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.NumericUpDown AcctUpDown;
		private System.Windows.Forms.Button DeleteAcctButton;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox TitleTextBox;
		private System.Windows.Forms.CheckBox maxDownloadCheckBox;
		private System.Windows.Forms.Button CancelButton;

		

		// shows (1) or hides (0) the software input panel
		[System.Runtime.InteropServices.DllImport("coredll.dll")] 
		static extern bool SipShowIM(int dwFlag);


		public SettingsDlg(Form1 papa)
		{
			InitializeComponent();
			m_papa=papa;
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
		/// This method is required for Windows Forms designer support.
		/// Do not change the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServerTextBox = new System.Windows.Forms.TextBox();
			this.UsernameTextBox = new System.Windows.Forms.TextBox();
			this.PasswordTextBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.WordWrapCheckBox = new System.Windows.Forms.CheckBox();
			this.SaveSetttingsButton = new System.Windows.Forms.Button();
			this.CancelButton = new System.Windows.Forms.Button();
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.AcctUpDown = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this.DeleteAcctButton = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.TitleTextBox = new System.Windows.Forms.TextBox();
			this.maxDownloadCheckBox = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// ServerTextBox
			// 
			this.ServerTextBox.Location = new System.Drawing.Point(8, 34);
			this.ServerTextBox.Name = "ServerTextBox";
			this.ServerTextBox.Size = new System.Drawing.Size(136, 21);
			this.ServerTextBox.TabIndex = 13;
			this.ServerTextBox.LostFocus += new System.EventHandler(this.ServerTextBox_LostFocus);
			this.ServerTextBox.GotFocus += new System.EventHandler(this.ServerTextBox_GotFocus);
			this.ServerTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.ServerTextBox_KeyUp);
			// 
			// UsernameTextBox
			// 
			this.UsernameTextBox.Location = new System.Drawing.Point(8, 62);
			this.UsernameTextBox.Name = "UsernameTextBox";
			this.UsernameTextBox.Size = new System.Drawing.Size(136, 21);
			this.UsernameTextBox.TabIndex = 12;
			this.UsernameTextBox.LostFocus += new System.EventHandler(this.UsernameTextBox_LostFocus);
			this.UsernameTextBox.GotFocus += new System.EventHandler(this.UsernameTextBox_GotFocus);
			// 
			// PasswordTextBox
			// 
			this.PasswordTextBox.Location = new System.Drawing.Point(8, 90);
			this.PasswordTextBox.Name = "PasswordTextBox";
			this.PasswordTextBox.PasswordChar = '*';
			this.PasswordTextBox.Size = new System.Drawing.Size(136, 21);
			this.PasswordTextBox.TabIndex = 11;
			this.PasswordTextBox.LostFocus += new System.EventHandler(this.PasswordTextBox_LostFocus);
			this.PasswordTextBox.GotFocus += new System.EventHandler(this.PasswordTextBox_GotFocus);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(150, 42);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(82, 14);
			this.label1.Text = "POP3 server";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(150, 70);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(82, 14);
			this.label2.Text = "Username";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(150, 98);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(82, 14);
			this.label3.Text = "Password";
			// 
			// WordWrapCheckBox
			// 
			this.WordWrapCheckBox.Location = new System.Drawing.Point(9, 169);
			this.WordWrapCheckBox.Name = "WordWrapCheckBox";
			this.WordWrapCheckBox.Size = new System.Drawing.Size(224, 20);
			this.WordWrapCheckBox.TabIndex = 7;
			this.WordWrapCheckBox.Text = "Open email with word wrap on";
			// 
			// SaveSetttingsButton
			// 
			this.SaveSetttingsButton.Location = new System.Drawing.Point(8, 194);
			this.SaveSetttingsButton.Name = "SaveSetttingsButton";
			this.SaveSetttingsButton.Size = new System.Drawing.Size(72, 20);
			this.SaveSetttingsButton.TabIndex = 6;
			this.SaveSetttingsButton.Text = "Save";
			this.SaveSetttingsButton.Click += new System.EventHandler(this.SaveSetttingsButton_Click);
			// 
			// CancelButton
			// 
			this.CancelButton.Location = new System.Drawing.Point(160, 194);
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size(72, 20);
			this.CancelButton.TabIndex = 5;
			this.CancelButton.Text = "Close";
			this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// toolBar1
			// 
			this.toolBar1.Name = "toolBar1";
			// 
			// AcctUpDown
			// 
			this.AcctUpDown.Location = new System.Drawing.Point(8, 118);
			this.AcctUpDown.Maximum = new System.Decimal(new int[] {
																	   9,
																	   0,
																	   0,
																	   0});
			this.AcctUpDown.Minimum = new System.Decimal(new int[] {
																	   1,
																	   0,
																	   0,
																	   0});
			this.AcctUpDown.Name = "AcctUpDown";
			this.AcctUpDown.Size = new System.Drawing.Size(54, 22);
			this.AcctUpDown.TabIndex = 4;
			this.AcctUpDown.Value = new System.Decimal(new int[] {
																	 1,
																	 0,
																	 0,
																	 0});
			this.AcctUpDown.ValueChanged += new System.EventHandler(this.AcctUpDown_ValueChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(66, 126);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(95, 16);
			this.label4.Text = "Account number";
			// 
			// DeleteAcctButton
			// 
			this.DeleteAcctButton.Location = new System.Drawing.Point(84, 194);
			this.DeleteAcctButton.Name = "DeleteAcctButton";
			this.DeleteAcctButton.Size = new System.Drawing.Size(72, 20);
			this.DeleteAcctButton.TabIndex = 2;
			this.DeleteAcctButton.Text = "Delete";
			this.DeleteAcctButton.Click += new System.EventHandler(this.DeleteAcctButton_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(150, 16);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(82, 14);
			this.label5.Text = "Acct. name";
			// 
			// TitleTextBox
			// 
			this.TitleTextBox.Location = new System.Drawing.Point(8, 8);
			this.TitleTextBox.Name = "TitleTextBox";
			this.TitleTextBox.Size = new System.Drawing.Size(136, 21);
			this.TitleTextBox.TabIndex = 1;
			this.TitleTextBox.LostFocus += new System.EventHandler(this.TitleTextBox_LostFocus);
			this.TitleTextBox.GotFocus += new System.EventHandler(this.TitleTextBox_GotFocus);
			// 
			// maxDownloadCheckBox
			// 
			this.maxDownloadCheckBox.Location = new System.Drawing.Point(9, 146);
			this.maxDownloadCheckBox.Name = "maxDownloadCheckBox";
			this.maxDownloadCheckBox.Size = new System.Drawing.Size(206, 20);
			this.maxDownloadCheckBox.TabIndex = 15;
			this.maxDownloadCheckBox.Text = "Only download max. 5k of msg";
			// 
			// SettingsDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.ControlBox = false;
			this.Controls.Add(this.maxDownloadCheckBox);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.TitleTextBox);
			this.Controls.Add(this.DeleteAcctButton);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.AcctUpDown);
			this.Controls.Add(this.CancelButton);
			this.Controls.Add(this.SaveSetttingsButton);
			this.Controls.Add(this.WordWrapCheckBox);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.PasswordTextBox);
			this.Controls.Add(this.UsernameTextBox);
			this.Controls.Add(this.ServerTextBox);
			this.Controls.Add(this.toolBar1);
			this.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Location = new System.Drawing.Point(0, 0);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingsDlg";
			this.Text = "Settings";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SettingsDlg_Closing);
			this.GotFocus += new System.EventHandler(this.SettingsDlg_GotFocus);
			this.Load += new System.EventHandler(this.SettingsDlg_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void SaveSetttingsButton_Click(object sender, System.EventArgs e)
		{
			M_SAVED = true;

			m_server=ServerTextBox.Text;
			m_username=UsernameTextBox.Text;
			m_password=PasswordTextBox.Text;			
			m_title=TitleTextBox.Text;
			if(WordWrapCheckBox.Checked)
			{
				m_wordwrap=1;
			}
			else
			{
				m_wordwrap=0;
			}

			if(maxDownloadCheckBox.Checked)
			{
				m_maxdn=1;
			}
			else
			{
				m_maxdn=0;
			}

			// The spin box runs from 1 to 9, so the index is 0 to 8; for example, a value of 3
			// saves account 2.
			m_curracctnum = (int)AcctUpDown.Value-1;

			m_papa.m_server=m_server;
			m_papa.m_username=m_username;
			m_papa.m_password=m_password;			
			m_papa.m_title=m_title;	

			m_papa.m_wordwrap=m_wordwrap;
			m_papa.m_maxDownload=m_maxdn;
			// All the owner's fields are filled first; SaveSettings is then called with the index,
			// and only after that is the index stored on the owner.
			m_papa.SaveSettings(m_curracctnum);
			m_papa.m_curracctnum=m_curracctnum;

			MessageBox.Show("Settings saved successfully","Settings saved!");
		}

		private void DeleteAcctButton_Click(object sender, System.EventArgs e)
		{
			// The default button is Cancel (Button2), so the user has to choose OK explicitly to
			// delete. Deleting saves the account with blank server, user, password and title at
			// the same index.
			if (MessageBox.Show("Press OK to delete the account or Cancel to abort the operation.","Are you sure ... ?",MessageBoxButtons.OKCancel,MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK)
			{				
				ServerTextBox.Text="";
				UsernameTextBox.Text="";
				PasswordTextBox.Text="";			
				TitleTextBox.Text="";			

				m_server=ServerTextBox.Text;
				m_username=UsernameTextBox.Text;
				m_password=PasswordTextBox.Text;			
				m_title=TitleTextBox.Text;
				if(WordWrapCheckBox.Checked)
				{
					m_wordwrap=1;
				}
				else
				{
					m_wordwrap=0;
				}
				

				m_curracctnum = (int)AcctUpDown.Value-1;

				m_papa.m_server=m_server;
				m_papa.m_username=m_username;
				m_papa.m_password=m_password;			
				m_papa.m_title=m_title;	
				m_papa.m_wordwrap=m_wordwrap;
				m_papa.SaveSettings(m_curracctnum);
				m_papa.m_curracctnum=m_curracctnum;
			}				
		}

		private void CancelButton_Click(object sender, System.EventArgs e)
		{
			M_SAVED = false;
			
			// Resetting the spin box to 1 fires ValueChanged whenever the value actually changes,
			// which reloads account 0 from the owner before the index is recorded.
			if(TitleTextBox.Text.Length==0)
				AcctUpDown.Value=new decimal(1);

			m_curracctnum = (int)AcctUpDown.Value-1;
			m_papa.m_curracctnum=m_curracctnum;
			Close();
		}

		private void SettingsDlg_Load(object sender, System.EventArgs e)
		{
			ServerTextBox.Text = m_server;
			UsernameTextBox.Text = m_username;
			PasswordTextBox.Text =  m_password;
			TitleTextBox.Text = m_title;

			if(m_wordwrap==1)
			{
				WordWrapCheckBox.Checked=true;
			}
			else
			{
				WordWrapCheckBox.Checked=false;
			}

            if(m_maxdn==1)
			{
				maxDownloadCheckBox.Checked=true;
			}
			else
			{
				maxDownloadCheckBox.Checked=false;
			}
			// Setting the value fires ValueChanged unless it is already 1, which clears the boxes
			// and reloads the fields from the owner. m_curracctnum must be in 0 to 8 to fit the
			// spin box range.
			AcctUpDown.Value=m_curracctnum+1;
		}

		private void SettingsDlg_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{		
		}

		private void ServerTextBox_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		private void ServerTextBox_GotFocus(object sender, System.EventArgs e)
		{
			SipShowIM (1);
		}

		private void ServerTextBox_LostFocus(object sender, System.EventArgs e)
		{
			SipShowIM (0);
		}

		private void UsernameTextBox_GotFocus(object sender, System.EventArgs e)
		{
			SipShowIM (1);
		}

		private void UsernameTextBox_LostFocus(object sender, System.EventArgs e)
		{
			SipShowIM (0);
		}

		private void PasswordTextBox_GotFocus(object sender, System.EventArgs e)
		{
			SipShowIM (1);
		}

		private void PasswordTextBox_LostFocus(object sender, System.EventArgs e)
		{
			SipShowIM (0);
		}

		private void SettingsDlg_GotFocus(object sender, System.EventArgs e)
		{
			// Hides the input panel when the form itself, rather than a text box, gets focus.
			SipShowIM (0);
		}

		private void AcctUpDown_ValueChanged(object sender, System.EventArgs e)
		{
			ServerTextBox.Text="";
			UsernameTextBox.Text="";
			PasswordTextBox.Text="";
			TitleTextBox.Text="";
			// The word-wrap box is reset from this dialog's own field, not from the newly loaded
			// account, and the download-limit box is left unchanged.
			if(m_wordwrap==1)
			{
				WordWrapCheckBox.Checked=true;
			}
			else
			{
				WordWrapCheckBox.Checked=false;
			}

			m_curracctnum = (int)AcctUpDown.Value-1;
			// LoadSettings fills the owner's fields for the chosen index; they are then copied
			// into this dialog's fields and text boxes.
			m_papa.LoadSettings(m_curracctnum);
			m_server= m_papa.m_server;
			m_username= m_papa.m_username;
			m_password=m_papa.m_password;
			m_title= m_papa.m_title;
			TitleTextBox.Text = m_title;
			ServerTextBox.Text = m_server;
			UsernameTextBox.Text = m_username;
			PasswordTextBox.Text =  m_password;
		}


		private void TitleTextBox_GotFocus(object sender, System.EventArgs e)
		{
			SipShowIM (1);
		}

		private void TitleTextBox_LostFocus(object sender, System.EventArgs e)
		{
			SipShowIM (0);
		}

	}
}
