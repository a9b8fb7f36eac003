/*
 * Runs Form1's mail commands against a POP3 server that serves a Maildir on disk. Each test
 * rewrites the mailbox with canned messages, stores one account for mailuser, queries, and then
 * checks the sender tree, the detail labels, the viewer and the files left behind. Query and View
 * wrap the toolbar presses with waits: Query pumps events until the query has finished, while View
 * queues a handler that captures the viewer's text and closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PPCMCheck;
using Xunit;

namespace PPCMCheck.Tests
{
	/// <summary>
	/// The mail jobs against the POP3 server of stubs/pop3 (started by .ci/run); each test lays
	/// its own mailbox for mailuser.
	/// </summary>
	public class MailTests : UiTest
	{
		/// <summary>
		/// The Maildir lies under PPCM_POP3_DIR, or under a fixed temporary folder when that
		/// variable is unset.
		/// </summary>
		static readonly string Maildir = Path.Combine(Environment.GetEnvironmentVariable("PPCM_POP3_DIR") ?? "/tmp/ppcmcheck-pop3", "mail/mailuser/Maildir");
		/// <summary>
		/// The messages use bare LF line endings, but the form reports them with CRLF. Size and the
		/// expected viewer text convert them the same way for that reason.
		/// </summary>
		const string Alice = "From: Alice Example <alice@example.org>\nSubject: Lunch on Friday\nDate: Mon, 7 Dec 2026 09:15:00 +0000\n\nShall we meet at noon?\n";
		/// <summary>
		/// The line that starts with a dot is expected back unchanged in the viewer, so its leading
		/// dot must survive the trip.
		/// </summary>
		const string Bob = "From: \"Bob Sample\" <bob@example.org>\nSubject: Build report\nDate: Tue, 8 Dec 2026 17:40:00 +0000\n\nThe nightly build passed.\n.A line that starts with a dot.\n";
		const string Carol = "From: Carol <carol@example.org>\nSubject: Minutes\nDate: Wed, 9 Dec 2026 08:00:00 +0000\n\nAttached.\n";

		static void LayMailbox(params string[] messages)
		{
			// Deleting and recreating the folder gives every test a mailbox holding only its own
			// messages. Files go into new with names built from a counter and the index; index 0
			// gives "1000000001.M0P1.test".
			if (Directory.Exists(Maildir))
				Directory.Delete(Maildir, true);
			Directory.CreateDirectory(Maildir + "/cur");
			Directory.CreateDirectory(Maildir + "/tmp");
			Directory.CreateDirectory(Maildir + "/new");
			for (int i = 0; i < messages.Length; i++)
				File.WriteAllText(Maildir + "/new/" + (1000000001 + i) + ".M" + i + "P1.test", messages[i]);
			// Hands the tree to the mail user and group, and waits for chown to finish before any
			// connection is made.
			Process.Start("chown", "-R mail:mail " + Maildir).WaitForExit();
		}

		static string Size(string message)
		{
			// Example: "ab\ncd\n" becomes "ab\r\ncd\r\n", which is 8 characters, so the result is
			// "8 bytes".
			return message.Replace("\n", "\r\n").Length + " bytes";
		}

		void StartAt(string password)
		{
			Account(0, "Home", "localhost", "mailuser", password);
			Start();
		}

		void Query()
		{
			Press("ListEMButton");
			// All three conditions must hold, so a query that leaves the subject label empty makes
			// Pump fail after 15 seconds. For that reason the empty-mailbox test waits on Enabled
			// alone.
			Pump(() => main.MsgSubjectListBox.Enabled && !main.m_queryEMailsInProgress && main.SubjectLabel.Text != "");
		}

		/// <summary>Views the selected message and returns the viewer's text once it arrives.</summary>
		string View()
		{
			string text = null;
			// The viewer can become visible before its text arrives, so the match waits for
			// non-empty text before capturing it and closing the window.
			When<MsgViewForm>(v => Get<TextBox>(v, "MsgViewTextBox").Text.Length > 0, v => {
				text = Get<TextBox>(v, "MsgViewTextBox").Text;
				Get<Button>(v, "CloseButton").PerformClick();
			});
			Press("ViewEMButton");
			return text;
		}

		string[] Senders()
		{
			List<string> s = new List<string>();
			foreach (TreeNode n in main.MsgSubjectListBox.Nodes)
				s.Add(n.Text);
			return s.ToArray();
		}

		[Fact]
		public void QueryListsTheSendersAndDescribesTheFirst()
		{
			LayMailbox(Alice, Bob);
			StartAt("mailpass");
			Query();
			// Each sender keeps a leading space, and the quotes around a display name are dropped.
			Assert.Equal(new[] { " Alice Example <alice@example.org>", " Bob Sample <bob@example.org>" }, Senders());
			Assert.True(main.MsgSubjectListBox.Nodes[0].IsSelected);
			Assert.Equal("Home  2 msg(s)", main.StatusLabel.Text);
			Assert.Equal(" Lunch on Friday", main.SubjectLabel.Text);
			Assert.Equal(" Mon, 7 Dec 2026 09:15:00 +0000", main.DateTimeLabel.Text);
			Assert.Equal(Size(Alice), Get<Label>(main, "SizeLabel").Text);
		}

		[Fact]
		public void QueryEndsCleanlyOnAnEmptyMailboxAnUnreachableServerAndMissingSettings()
		{
			LayMailbox();
			StartAt("mailpass");
			Press("ListEMButton");
			Pump(() => main.MsgSubjectListBox.Enabled);
			Assert.Empty(main.MsgSubjectListBox.Nodes);
			Assert.Equal("Home  0 msg(s)", main.StatusLabel.Text);

			// Changing the server on the running form makes the next query fail to connect. The
			// status label then reports the error in place of the count.
			main.m_server = "127.0.0.2";
			Query();
			Assert.Equal("Error!  failed to connect", main.StatusLabel.Text);

			// An empty server stops the command before any query starts, so the in-progress flag
			// stays false.
			main.m_server = "";
			List<string> said = Reply("OK");
			Press("ListEMButton");
			Assert.Equal(new[] { "You must enter proper mail account settings." }, said);
			Assert.False(main.m_queryEMailsInProgress);
		}

		[Fact]
		public void WrongPasswordEndsTheQueryWithAnError()
		{
			LayMailbox(Alice);
			StartAt("wrong");
			Query();
			Assert.StartsWith("Error!", main.StatusLabel.Text);
			Assert.Empty(main.MsgSubjectListBox.Nodes);

			// Querying again on the same form after the error shows that the failed attempt left
			// it usable.
			main.m_password = "mailpass";
			Query();
			Assert.Equal(new[] { " Alice Example <alice@example.org>" }, Senders());
		}

		[Fact]
		public void SelectingAMessageShowsItsDetails()
		{
			LayMailbox(Alice, Bob);
			StartAt("mailpass");
			Query();
			main.MsgSubjectListBox.SelectedNode = main.MsgSubjectListBox.Nodes[1];
			Assert.Equal(" Build report", main.SubjectLabel.Text);
			Assert.Equal(" Tue, 8 Dec 2026 17:40:00 +0000", main.DateTimeLabel.Text);
			Assert.Equal(Size(Bob), Get<Label>(main, "SizeLabel").Text);
		}

		[Fact]
		public void ViewShowsWrapsSavesAndCopiesTheMessage()
		{
			LayMailbox(Alice, Bob);
			// Set before Start, so the viewer opens with wrapping on and its check box ticked.
			SetReg("Wordwrap", "1");
			StartAt("mailpass");
			Query();
			main.MsgSubjectListBox.SelectedNode = main.MsgSubjectListBox.Nodes[1];
			string file = Path.Combine(Path.GetTempPath(), "ppcmcheck-saved-" + Guid.NewGuid().ToString("N") + ".txt");
			string text = null, caption = null, subject = null, clip = null;
			bool wrapped = false, checkedBox = false, unwrapped = true;
			When<MsgViewForm>(v => Get<TextBox>(v, "MsgViewTextBox").Text.Length > 0, v => {
				TextBox box = Get<TextBox>(v, "MsgViewTextBox");
				text = box.Text;
				caption = v.Text;
				subject = v.TBarTextBox.Text;
				wrapped = box.WordWrap;
				checkedBox = Get<CheckBox>(v, "WordWrapCheckBox").Checked;
				Get<CheckBox>(v, "WordWrapCheckBox").CheckState = CheckState.Unchecked;
				unwrapped = box.WordWrap;

				// Selects the 11 characters of "The nightly", and menuItem3 copies them to the
				// clipboard.
				box.Select(box.Text.IndexOf("The nightly"), 11);
				Get<MenuItem>(v, "menuItem3").PerformClick();
				clip = Clipboard.GetText();

				// This handler is queued from inside the viewer handler, because the save dialog
				// opens only when SaveToFileButton is clicked. The file path goes into the
				// editable combo box, which may not be a direct child of the dialog, so
				// Descendants is used to find it.
				When<Form>(d => d.Text == "Save As", d => {
					foreach (Control c in Descendants(d))
						if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown)
							c.Text = file;
					foreach (Control c in Descendants(d))
						if (c is Button && c.Text == "Save")
							((Button)c).PerformClick();
				});
				Get<Button>(v, "SaveToFileButton").PerformClick();
				Get<Button>(v, "CloseButton").PerformClick();
			});
			Press("ViewEMButton");

			string body = Bob.Replace("\n", "\r\n");
			Assert.Equal(body, text);
			Assert.Equal(" Bob Sample <bob@example.org>", caption);
			Assert.Equal(" Build report", subject);
			Assert.True(wrapped && checkedBox);
			Assert.False(unwrapped);
			Assert.Equal("The nightly", clip);
			Assert.Equal(text, File.ReadAllText(file));
			// Closing the viewer restores the message count and re-enables the list.
			Assert.Equal("Home  2 msg(s)", main.StatusLabel.Text);
			Assert.True(main.MsgSubjectListBox.Enabled);
		}

		[Fact]
		public void ViewShowsTheErrorWhenTheMessageCannotBeFetched()
		{
			LayMailbox(Alice);
			StartAt("mailpass");
			Query();
			// The query has already succeeded, so only the fetch of the message fails. The viewer
			// shows just "Error!" and the count stays.
			main.m_server = "127.0.0.2";
			Assert.Equal("Error!", View());
			Assert.Equal("Home  1 msg(s)", main.StatusLabel.Text);
		}

		[Fact]
		public void ViewWithMaxDownloadFetchesAboutTheLimit()
		{
			// Adds 300 lines of 71 characters each (21300 in all) to the first message. The viewed
			// text must land between 100 below and 1024 above m_maxDownloadSize.
			LayMailbox(Alice + string.Concat(Enumerable.Repeat(new string('y', 70) + "\n", 300)));
			SetReg("MaxDownload", "1");
			StartAt("mailpass");
			Query();
			Assert.InRange(View().Length, main.m_maxDownloadSize - 100, main.m_maxDownloadSize + 1024);
		}

		[Fact]
		public void DeleteRemovesTheCheckedMessages()
		{
			LayMailbox(Alice, Bob, Carol);
			StartAt("mailpass");
			Query();
			List<string> said = Reply("OK");
			Press("DeleteEMButton");
			// With nothing checked, a message box appears and all three files stay in cur or new.
			Assert.Equal(new[] { "No email(s) are checked for deletion!" }, said);
			Assert.Equal(3, Directory.GetFiles(Maildir + "/cur").Length + Directory.GetFiles(Maildir + "/new").Length);

			// The first and third messages are checked. After the delete only the second sender
			// remains, one confirmation is shown, and a single file is left in cur.
			main.MsgSubjectListBox.Nodes[0].Checked = true;
			main.MsgSubjectListBox.Nodes[2].Checked = true;
			said = Reply("OK");
			Press("DeleteEMButton");
			Pump(() => main.MsgSubjectListBox.Enabled && main.SubjectLabel.Text != "");
			Assert.Single(said);
			Assert.Equal(new[] { " Bob Sample <bob@example.org>" }, Senders());
			Assert.Equal("Home  1 msg(s)", main.StatusLabel.Text);
			Assert.Single(Directory.GetFiles(Maildir + "/cur"));
		}

		/// <summary>
		/// Walks the control tree depth-first, yielding each child before its own children.
		/// </summary>
		static IEnumerable<Control> Descendants(Control c)
		{
			foreach (Control child in c.Controls) {
				yield return child;
				foreach (Control d in Descendants(child))
					yield return d;
			}
		}
	}
}
