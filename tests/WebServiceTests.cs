using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Braderio.UIBase;
using Solvavio.Interfaces;
using Solvavio.Licensing;
using Solvavio.WebService;
using Xunit;

[CollectionDefinition("WebService", DisableParallelization = true)]
public class WebServiceCollection { }

/// <summary>008's licence dialog, web status check, splash and error reports against the
/// notification server stand-in (a child process reached through a proxy setting); the product
/// stays Trial. The program's data folder and registry key come from the entry assembly, which
/// under the test host is not Solvavio.exe: the in-process tests point both at their own.</summary>
[Collection("WebService")]
public class WebServiceTests : IDisposable
{
	static readonly string Dir = Path.Combine(Path.GetTempPath(), "webservicetests-" + Process.GetCurrentProcess().Id);
	static string Bin => Path.GetDirectoryName(new Uri(typeof(WebServiceTests).Assembly.CodeBase).LocalPath);
	static readonly IWebProxy sm_proxy = WebRequest.DefaultWebProxy;
	readonly List<Process> m_children = new List<Process>();
	int m_port;

	public WebServiceTests()
	{
		TestResources.Ensure();
		Directory.CreateDirectory(Dir);
		foreach (string kept in Directory.GetFiles(Dir, "s?.sp?")) File.Delete(kept);
		typeof(Solvavio.Settings.DiskStorage).GetField("sm_path", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Dir);
		typeof(Solvavio.Settings.RegistryHelper).GetField("sm_key", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, @"Software\SolvavioTests");
		File.WriteAllText(Path.Combine(Dir, "trial.spm"), "10\t10\t200\t40\t_ENTER_LICENSE_\n300\t10\t20\t20\thttp://vendor.example/" + Process.GetCurrentProcess().Id + "\n");
	}

	public void Dispose()
	{
		foreach (var p in m_children) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
		ObjectBroker.LicenseManager = null;
		ObjectBroker.SplashManager = null;
		ObjectBroker.ErrorReportingManager = null;
		WebRequest.DefaultWebProxy = sm_proxy;
	}

	string Log => Path.Combine(Dir, "server-" + m_port + ".log");

	/// <summary>Starts the stand-in on a free port; the program's host name stays, the proxy
	/// points its calls here.</summary>
	void StartServer(string version)
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		var p = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --version {2} --update-url http://webservices.example/update --trial-image \"{3}\" --trial-map \"{4}\" --log \"{5}\"",
			Path.Combine(Bin, "NotificationServer.exe"), m_port, version, Path.Combine(Bin, "../../Solvavio/src/Properties/splash.png"), Path.Combine(Dir, "trial.spm"), Log)) { UseShellExecute = false, RedirectStandardOutput = true });
		m_children.Add(p);
		Assert.StartsWith("listening", p.StandardOutput.ReadLine());
		WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + m_port);
	}

	/// <summary>The program's status check (its request, the SOAP call through the proxy, the
	/// answer decoded), with the real managers.</summary>
	static SolvavioWebResponse StatusCheck()
	{
		if (ObjectBroker.LicenseManager == null) { new LicenseManager(); new SplashManager(); }
		var service = typeof(SolvavioNotificationService); // System.Web.Services is not referenced here
		byte[] request = new SolvavioWebRequest().Serialise();
		return new SolvavioWebResponse((byte[])service.GetMethod("SolvavioStatusNotification").Invoke(Activator.CreateInstance(service), new object[] { request }));
	}

	[Fact]
	public void StatusCheckAnswersTrialOffersTheUpdateAndBringsTheSplashAndItsMap()
	{
		StartServer("2.0.0.0");
		Assert.Equal("", StatusCheck().UpdateURL);
		StartServer("9.0.0.0");
		var response = StatusCheck();
		Assert.Equal(ProductStatus.Trial, response.Status);
		Assert.Equal("http://webservices.example/update", response.UpdateURL);

		// The wizard form can't be built under the test host (its info panel reads the entry
		// assembly); an unconstructed one receives what Main hands it.
		var wizard = (Wizard.SolvavioWizardBase)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Wizard.SolvavioWizardBase));
		GC.SuppressFinalize(wizard);
		Wizard.Wizard.m_wizard_form = wizard;
		bool changed = false;
		ObjectBroker.SplashManager.SplashScreenChanged += () => changed = true;
		Assert.Equal("", ObjectBroker.SplashManager.LookupURL(15, 15));
		Solvavio.Program.RespondToWebService(response);
		Wizard.Wizard.m_wizard_form = null;

		Assert.Equal("http://webservices.example/update", typeof(Wizard.SolvavioWizardBase).GetField("m_show_update_available", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(wizard));
		Assert.True(changed);
		Assert.Equal("_ENTER_LICENSE_", ObjectBroker.SplashManager.LookupURL(15, 15));
		Assert.Equal("", ObjectBroker.SplashManager.LookupURL(210, 15));
		Assert.NotNull(ObjectBroker.SplashManager.SplashImage);
		Assert.Equal(File.ReadAllText(Path.Combine(Dir, "trial.spm")), File.ReadAllText(Path.Combine(Dir, "s1.spm")).Replace(Environment.NewLine, "\n"));
		Assert.Equal(ProductStatus.Trial, ObjectBroker.LicenseManager.ProductStatus);
	}

	[Fact]
	public void EnterLicenceAreaOpensTheDialogWhichRefusesEmptyAndWrongKeys()
	{
		// The splash and map kept from an earlier start.
		File.Copy(Path.Combine(Dir, "trial.spm"), Path.Combine(Dir, "s1.spm"), true);
		File.WriteAllText(Path.Combine(Dir, "s1.sph"), "");
		new LicenseManager();
		new SplashManager();
		Assert.Equal("_ENTER_LICENSE_", ObjectBroker.SplashManager.LookupURL(15, 15));

		var table = ApplicationConfiguration.ApplicationDefinition.StringTable;
		var seen = new List<string>();
		var entries = new Queue<string[]>(new[] { new[] { "", "" }, new[] { "Someone", "" }, new[] { "Someone", "AAAA-BBBB-CCCC" } });
		bool busy = false;
		var timer = new Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			var box = Application.OpenForms.OfType<StyledMessageBox>().FirstOrDefault(f => f.Visible);
			if (box != null)
			{
				seen.Add(string.Join("\n", (string[])typeof(StyledMessageBox).GetField("m_lines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box)));
				box.DialogResult = DialogResult.OK;
				return;
			}
			var dialog = Application.OpenForms.OfType<frmLicense>().FirstOrDefault(f => f.Visible);
			if (dialog == null || busy)
				return;
			if (entries.Count == 0) { timer.Stop(); dialog.Close(); return; }
			var entry = entries.Dequeue();
			dialog.Controls.Find("txtUsername", true).Single().Text = entry[0];
			dialog.Controls.Find("txtLicense", true).Single().Text = entry[1];
			// Clicked outside the tick: under Mono a timer does not tick while its handler runs.
			busy = true;
			dialog.BeginInvoke((Action)(() => { TestResources.Click(dialog.Controls.Find("cmdOK", true).Single()); busy = false; }));
		};
		timer.Start();
		// What the intro page does for a click on the _ENTER_LICENSE_ area.
		ObjectBroker.LicenseManager.ShowLicensingDialog(null);
		timer.Dispose();

		Assert.Equal(new[] { table["IDS_LIC_ENTER_ALL_DETAILS"], table["IDS_LIC_ENTER_ALL_DETAILS"], table["IDS_LIC_INVALID"] }, seen);
		Assert.Equal(ProductStatus.Trial, ObjectBroker.LicenseManager.ProductStatus);
	}

	[Fact]
	public void ErrorReportReachesTheServerLogDecrypted()
	{
		StartServer("2.0.0.0");
		new ErrorReportingManager().ReportError(new InvalidOperationException("export failed at frame 42"));
		string log = File.ReadAllText(Log);
		Assert.Contains("<ErrorReport", log);
		Assert.Contains("System.InvalidOperationException", log);
		Assert.Contains("export failed at frame 42", log);
	}

	/// <summary>The exe itself, as run.sh starts it: the status check at start writes the splash
	/// and map the stand-in sends into the program's data folder, for the next start.</summary>
	[Fact]
	public void ProgramStartWritesTheStandInsSplashForTheNextStart()
	{
		StartServer("9.0.0.0");
		string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solvavio", "Video Wizard");
		string map = Path.Combine(folder, "s1.spm");
		var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Solvavio.exe") + "\"") { UseShellExecute = false };
		info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + m_port;
		info.EnvironmentVariables["MONO_IOMAP"] = "all";
		m_children.Add(Process.Start(info));
		string expected = File.ReadAllText(Path.Combine(Dir, "trial.spm"));
		Assert.True(TestResources.Until(() => { try { return File.ReadAllText(map).Replace(Environment.NewLine, "\n") == expected; } catch { return false; } }, 60), "splash map written");
		Assert.True(File.ReadAllText(Path.Combine(folder, "s1.sph")).Length > 100);
		Assert.False(m_children[1].HasExited);
	}
}
