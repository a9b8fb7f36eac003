using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PPCMCheck;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PPCMCheck.Tests
{
	/// <summary>
	/// Runs Form1 as the program does, in a registry of its own under a fresh temporary folder.
	/// Modal boxes are answered from timers, since ShowDialog pumps them while it waits.
	/// </summary>
	public abstract class UiTest : IDisposable
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		const string Key = "Software\\PPCMCheck";
		protected Form1 main;
		readonly List<System.Windows.Forms.Timer> timers = new List<System.Windows.Forms.Timer>();

		static UiTest()
		{
			string reg = Path.Combine(Path.GetTempPath(), "ppcmcheck-tests-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", reg);
		}

		protected UiTest()
		{
			Registry.LocalMachine.DeleteSubKeyTree(Key, false);
		}

		public void Dispose()
		{
			foreach (System.Windows.Forms.Timer t in timers)
				t.Dispose();
			if (main != null && !main.IsDisposed)
				main.Dispose();
		}

		protected static void Account(int slot, string title, string server, string user, string password)
		{
			RegistryKey k = Registry.LocalMachine.CreateSubKey(Key);
			k.SetValue("Title" + slot, title);
			k.SetValue("Server" + slot, server);
			k.SetValue("Username" + slot, user);
			k.SetValue("Password" + slot, password);
			k.Close();
		}

		protected static void SetReg(string name, string value)
		{
			RegistryKey k = Registry.LocalMachine.CreateSubKey(Key);
			k.SetValue(name, value);
			k.Close();
		}

		protected static object Reg(string name)
		{
			RegistryKey k = Registry.LocalMachine.OpenSubKey(Key);
			return k == null ? null : k.GetValue(name);
		}

		protected void Start()
		{
			main = new Form1();
			main.Show();
			Pump(() => main.Visible);
		}

		protected static void Pump(Func<bool> until)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!until()) {
				Assert.True(sw.ElapsedMilliseconds < 15000, "timed out");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		protected static T Get<T>(object o, string field)
		{
			return (T)o.GetType().GetField(field, Any).GetValue(o);
		}

		/// <summary>Presses a toolbar button through the ToolBar's own ButtonClick event.</summary>
		protected void Press(string button)
		{
			ToolBar bar = Get<ToolBar>(main, "MToolBar");
			typeof(ToolBar).GetMethod("OnButtonClick", Any).Invoke(bar, new object[] { new ToolBarButtonClickEventArgs(Get<ToolBarButton>(main, button)) });
		}

		/// <summary>Once a visible form of type T opens, act runs on it, once.</summary>
		protected void When<T>(Func<T, bool> match, Action<T> act) where T : Form
		{
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			timers.Add(t);
			t.Interval = 50;
			t.Tick += delegate {
				Form[] open = new Form[Application.OpenForms.Count];
				((System.Collections.ICollection)Application.OpenForms).CopyTo(open, 0);
				foreach (Form f in open) {
					if (f is T && f.Visible && match((T)f)) {
						t.Enabled = false;
						act((T)f);
						return;
					}
				}
			};
			t.Enabled = true;
		}

		/// <summary>Answers the next message box with the named button; its text is added to the list.</summary>
		protected List<string> Reply(string button)
		{
			List<string> said = new List<string>();
			When<Form>(f => f.GetType().Name == "MessageBoxForm", f => {
				said.Add(Get<string>(f, "msgbox_text"));
				foreach (Control c in f.Controls)
					if (c is Button && c.Text == button)
						((Button)c).PerformClick();
			});
			return said;
		}
	}
}
