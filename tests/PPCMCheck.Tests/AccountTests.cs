/*
 * Checks how Form1 picks, edits, steps through and deletes mail accounts kept in numbered registry
 * slots, and how it confirms exit. Each test fills slots with Account, starts the form, and checks
 * the caption, status label, fields and registry values. A handler for a modal box or dialog is
 * queued with Reply or When before the press that opens it.
 */
using System.Windows.Forms;
using PPCMCheck;
using Xunit;

namespace PPCMCheck.Tests
{
	public class AccountTests : UiTest
	{
		[Fact]
		public void StartLoadsTheDefaultAccount()
		{
			// The caption numbers slots from one, so slot 2 shows as "[3] Third".
			Account(2, "Third", "localhost", "u3", "p3");
			SetReg("DefaultAcct", "2");
			Start();
			Assert.Equal("[3] Third", main.Text);
			Assert.Equal("Third", main.StatusLabel.Text);
			Assert.Equal("u3", main.m_username);
			main.Dispose();

			// DefaultAcct now points at an empty slot. The caption keeps only the number, the
			// status label falls back to the program's description, and a query is refused with a
			// message box.
			SetReg("DefaultAcct", "5");
			Start();
			Assert.Equal("[6] ", main.Text);
			Assert.Equal("PPCMCheck mail preview program", main.StatusLabel.Text);
			System.Collections.Generic.List<string> said = Reply("OK");
			Press("ListEMButton");
			Assert.Equal(new[] { "You must enter proper mail account settings." }, said);
		}

		[Fact]
		public void SettingsSaveSwitchDeleteAndClose()
		{
			Account(0, "Home", "localhost", "mailuser", "mailpass");
			Account(1, "Work", "work.example", "u2", "p2");
			Account(2, "Third", "third.example", "u3", "p3");
			Start();
			string loaded = null;
			System.Collections.Generic.List<string> saved = null, deleted = null;
			// Everything inside this handler runs while the settings dialog is modal, so the
			// results are copied into locals and checked only after the press returns.
			When<SettingsDlg>(d => true, d => {
				loaded = Get<TextBox>(d, "TitleTextBox").Text + " " + Get<TextBox>(d, "ServerTextBox").Text + " "
					+ Get<TextBox>(d, "UsernameTextBox").Text + " " + Get<TextBox>(d, "PasswordTextBox").Text;
				Get<TextBox>(d, "TitleTextBox").Text = "Home2";
				Get<TextBox>(d, "ServerTextBox").Text = "pop.example";
				Get<CheckBox>(d, "WordWrapCheckBox").Checked = true;
				Get<CheckBox>(d, "maxDownloadCheckBox").Checked = true;
				saved = Reply("OK");
				Get<Button>(d, "SaveSetttingsButton").PerformClick();

				// The account selector counts from one, so the value 2 loads slot 1 ("Work").
				Get<NumericUpDown>(d, "AcctUpDown").Value = 2;
				Assert.Equal("Work", Get<TextBox>(d, "TitleTextBox").Text);
				Assert.Equal("u2", Get<TextBox>(d, "UsernameTextBox").Text);
				deleted = Reply("OK");
				// The deleted slot keeps its value names, but they are now empty strings, as
				// checked below.
				Get<Button>(d, "DeleteAcctButton").PerformClick();

				// Cancelling after moving to 3 still leaves slot 2 as the current account, which
				// the caption and DefaultAcct confirm.
				Get<NumericUpDown>(d, "AcctUpDown").Value = 3;
				Get<Button>(d, "CancelButton").PerformClick();
			});
			Press("SettingsButton");

			Assert.Equal("Home localhost mailuser mailpass", loaded);
			Assert.Equal(new[] { "Settings saved successfully" }, saved);
			Assert.Equal("Home2", Reg("Title0"));
			Assert.Equal("pop.example", Reg("Server0"));
			Assert.Equal("mailuser", Reg("Username0"));
			Assert.Equal("1", Reg("Wordwrap"));
			Assert.Equal("1", Reg("MaxDownload"));
			// The password is stored as bytes that do not contain the plain text, yet
			// LoadSettings(0) recovers it.
			byte[] password = Reg("Password0") as byte[];
			Assert.NotNull(password);
			Assert.DoesNotContain("mailpass", System.Text.Encoding.UTF8.GetString(password));
			Assert.Single(deleted);
			Assert.Equal("", Reg("Title1"));
			Assert.Equal("", Reg("Server1"));
			Assert.Equal("[3] Third", main.Text);
			Assert.Equal("2", Reg("DefaultAcct"));
			main.LoadSettings(0);
			Assert.Equal("mailpass", main.m_password);
		}

		[Fact]
		public void AccountUpAndDownStepThroughTheSlots()
		{
			Account(0, "Home", "localhost", "u1", "p1");
			Account(1, "Work", "localhost", "u2", "p2");
			Start();
			// There are only two accounts, so a second up press stays on slot 1. Two down presses
			// from slot 1 reach slot 0, and DefaultAcct follows each move.
			Press("AcctUpButton");
			Assert.Equal("[2] Work", main.Text);
			Assert.Equal("1", Reg("DefaultAcct"));
			Press("AcctUpButton");
			Assert.Equal("[2] Work", main.Text);
			Assert.Equal("Work", main.StatusLabel.Text);
			Assert.Equal("1", Reg("DefaultAcct"));
			Press("AcctDownButton");
			Press("AcctDownButton");
			Assert.Equal("[1] Home", main.Text);
			Assert.Equal("u1", main.m_username);
			Assert.Equal("0", Reg("DefaultAcct"));
		}

		[Fact]
		public void ExitAsksFirst()
		{
			Start();
			// Cancel on the exit confirmation keeps the form alive, and OK disposes it.
			System.Collections.Generic.List<string> said = Reply("Cancel");
			Press("ExitButton");
			Assert.Single(said);
			Assert.False(main.IsDisposed);
			Reply("OK");
			Press("ExitButton");
			Assert.True(main.IsDisposed);
		}
	}
}
