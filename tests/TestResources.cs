using System.IO;
using System.Reflection;
using System.Windows.Forms;

// WinForms pumps and modal dialogs of one test must not meet another's: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads resources.dll and features.dll from the test folder into the application definition, once.</summary>
static class TestResources
{
	static readonly object sm_lock = new object();

	public static void Ensure()
	{
		lock (sm_lock)
		{
			var definition = ApplicationConfiguration.ApplicationDefinition;
			if (definition.StringTable != null)
				return;
			string folder = Path.GetDirectoryName(typeof(TestResources).Assembly.Location);
			string original = Path.GetDirectoryName(new System.Uri(typeof(TestResources).Assembly.CodeBase).LocalPath);
			if (File.Exists(Path.Combine(original, "resources.dll")))
				folder = original;
			definition.Initialise(Assembly.LoadFile(Path.Combine(folder, "resources.dll")));
			definition.InitialiseFeatures(Assembly.LoadFile(Path.Combine(folder, "features.dll")));
		}
	}

	/// <summary>Runs a program (ffmpeg, ffprobe) to its end and returns what it wrote to its output.</summary>
	public static byte[] Run(string exe, string args)
	{
		using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true }))
		using (var o = new MemoryStream())
		{
			p.StandardOutput.BaseStream.CopyTo(o);
			p.WaitForExit();
			return o.ToArray();
		}
	}

	/// <summary>Runs a program that must end well, and returns what it wrote (output, then errors).</summary>
	public static string Succeed(string exe, string args)
	{
		using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
		{
			string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
			p.WaitForExit();
			Xunit.Assert.True(p.ExitCode == 0, exe + " " + args + ": " + output);
			return output.Trim();
		}
	}

	/// <summary>Handles the window messages until done holds or the seconds have passed; says whether it holds.</summary>
	public static bool Until(System.Func<bool> done, double seconds)
	{
		for (var sw = System.Diagnostics.Stopwatch.StartNew(); !done() && sw.Elapsed.TotalSeconds < seconds; System.Threading.Thread.Sleep(5))
			Application.DoEvents();
		return done();
	}

	/// <summary>Handles the window messages for the milliseconds given.</summary>
	public static void Pump(int ms) { Until(() => false, ms / 1000.0); }

	/// <summary>Raises a control's Click as a mouse click would.</summary>
	public static void Click(Control control)
	{
		typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { System.EventArgs.Empty });
	}
}
