using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ERepository;
using ERepository.ErrorHandling;
using VALVIVEX.Tools.Exceptions;
using Xunit;

namespace ERepositoryTests.Client
{
	/// <summary>
	/// The library's windows (progress dialog, error display) under an X display (xvfb-run), and
	/// opening a local document. A helper thread plays the user; a test whose window is not
	/// answered fails by its timeout instead of holding up the run.
	/// </summary>
	[Collection("Server")]
	public class ClientDialogTests : IDisposable
	{
		private readonly ClientSession _s = new ClientSession();
		private ComStarter Com => _s.Com;

		public ClientDialogTests(ServerFixture fixture)
		{
		}

		public void Dispose() => _s.Dispose();

		private static void RequireDisplay()
		{
			Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "The dialog tests need an X display: run them under xvfb-run.");
		}

		/// <summary>An open, visible window of the given type name, or null.</summary>
		private static Form FindForm(string typeName)
		{
			try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.IsHandleCreated && f.Visible); }
			catch (InvalidOperationException) { return null; }
		}

		private static Form WaitForForm(string typeName)
		{
			for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
			{
				Form form = FindForm(typeName);
				if (form != null)
					return form;
			}
			throw new TimeoutException("No " + typeName + " was shown.");
		}

		private static T OnUi<T>(Control control, Func<T> func) => (T)control.Invoke(func);

		private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

		/// <summary>
		/// Clicks the button until its window goes away. The first click waits a little: a window
		/// closed before its modal loop runs leaves that loop waiting.
		/// </summary>
		private static void ClickButton(Form form, string text)
		{
			Thread.Sleep(500);
			for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(200))
			{
				try
				{
					if (!OnUi(form, () => { if (!form.Visible) return false; All(form).OfType<Button>().First(b => b.Text == text).PerformClick(); return true; }))
						return;
				}
				catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
				{
					return;
				}
			}
			throw new TimeoutException("The window did not close on " + text + ".");
		}

		/// <summary>
		/// Plays the user on a helper thread; when that fails, the open windows are closed, so that
		/// the test fails instead of waiting for them.
		/// </summary>
		private static Task<T> User<T>(Func<T> act) => Task.Run(() =>
		{
			try
			{
				return act();
			}
			catch
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
					form.BeginInvoke((MethodInvoker)form.Close);
				throw;
			}
		});

		[Fact(Timeout = 120000)]
		public async Task ProgressDialogShowsProgressAndAbortCancelsTheJob()
		{
			RequireDisplay();
			await Task.Yield();
			IFileNewMetadata md = Com.CreateEmptyMetadata();
			md.FileExtension = "bin";
			Task<string> user = User(() =>
			{
				Form dialog = WaitForForm("ProgressFrm");
				string seen = null;
				for (var watch = Stopwatch.StartNew(); seen == null && watch.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(50))
				{
					seen = OnUi(dialog, () =>
					{
						var bar = (ProgressBar)dialog.Controls["progressBar"];
						string left = dialog.Controls["lblTimeRemaining"].Text;
						return bar.Value > 0 && left.Length > 0 ? bar.Value + "% " + left : null;
					});
				}
				dialog.BeginInvoke((MethodInvoker)(() => ((Button)dialog.Controls["btnAbort"]).PerformClick()));
				ClickButton(WaitForForm("MessageBoxForm"), "OK");
				// Mono raises the closing events both when the button sets DialogResult and in its
				// click handler, so the question may come again: confirm until the dialog is gone
				for (var watch = Stopwatch.StartNew(); dialog.IsHandleCreated && !dialog.IsDisposed && watch.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
				{
					Form question = FindForm("MessageBoxForm");
					if (question != null)
						ClickButton(question, "OK");
				}
				return seen;
			});

			var ex = Assert.Throws<UserERepositoryException>(() => Com.AddFile(0, ClientSession.Repository, md, new SlowComStream(2000000), 0, 100, true));

			Assert.Matches(@"^\d+% \(\d\d:\d\d:\d\d remaining\)$", user.Result);
			Assert.Equal(ErrorCodes.OperationCancelledByUser, ex.ErrorCode);
			Assert.Equal(ErrorCodes.OperationCancelledByUser, Com.GetLastErrorCode());
			// the closed dialog no longer listens to the next job's progress
			Assert.Equal("after", _s.Read(_s.Add("after.txt", "after")));
		}

		[Fact(Timeout = 120000)]
		public async Task ShowExceptionShowsAUserErrorInAMessageBox()
		{
			RequireDisplay();
			await Task.Yield();
			Task<string> user = User(() =>
			{
				Form box = WaitForForm("MessageBoxForm");
				string shown = OnUi(box, () => box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
				ClickButton(box, "OK");
				return shown;
			});

			Com.ShowException(0, new UserException("The disk is full.", new IOException("No space left")));

			Assert.Equal("Error: The disk is full.\n\n(No space left)", user.Result.Replace("\r", ""));
		}

		[Fact(Timeout = 120000)]
		public async Task ShowExceptionHandsOtherErrorsToTheCriticalResolver()
		{
			RequireDisplay();
			await Task.Yield();
			Task<string> user = User(() =>
			{
				Form report = WaitForForm("Form");
				string text = OnUi(report, () => All(report).OfType<TextBox>().Single().Text);
				ClickButton(report, "Close");
				return text;
			});

			Com.ShowException(0, new InvalidOperationException("Unexpected state"));

			string shown = user.Result;
			Assert.Contains("System.InvalidOperationException: Unexpected state", shown);
			Assert.Contains("Reported from:", shown);
			Assert.Contains("Product:", shown);
		}

		[Fact]
		public void OpenDocumentWithAssociatedProgram()
		{
			string bin = Path.Combine(_s.Dir, "bin"), opened = Path.Combine(_s.Dir, "opened.txt");
			Directory.CreateDirectory(bin);
			// the desktop's opener, as the test's stand-in: it records what it was asked to open
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
			Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
			string document = _s.WriteFile("report 1.pdf", "%PDF");
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
			try
			{
				Com.OpenDocumentWithAssociatedProgram(document, false, false);
				for (var watch = Stopwatch.StartNew(); !File.Exists(opened) && watch.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50)) { }
				Assert.Equal(document, File.ReadAllText(opened).Trim());

				Assert.Throws<UserException>(() => Com.OpenDocumentWithAssociatedProgram(_s.WriteFile("setup.exe", "MZ"), false, false));
				Assert.Throws<UserERepositoryException>(() => Com.OpenDocumentWithAssociatedProgram(Path.Combine(_s.Dir, "missing.pdf"), false, false));
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		/// <summary>A COM stream that hands out its content slowly, so that the job outlasts the dialog delay.</summary>
		private class SlowComStream : MemoryComStream
		{
			public SlowComStream(int size) : base(new byte[size]) { }

			public override void Read(byte[] pv, int cb, IntPtr pcbRead)
			{
				Thread.Sleep(20);
				base.Read(pv, Math.Min(cb, 16384), pcbRead);
			}
		}
	}
}
