/*
 * UI tests that build the video wizard and drive it by clicking its named controls, much as a user
 * would, on a short clip that ffmpeg generates. The static constructor runs once and gives the
 * host an entry assembly. Each test's constructor installs a trial licence manager, makes the clip
 * if it is missing, deletes any saved session and starts a watchdog. Dispose later closes the
 * wizard and every helper timer. A click that opens a modal dialog does not return until the
 * dialog closes, so Answer and ChooseFiles start polling timers before that click, and those
 * timers fill in and close the dialog. Private fields and methods are reached by reflection to
 * read what the screen alone cannot prove.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Label = System.Windows.Forms.Label;
using System.Reflection.Emit;
using System.Windows.Forms;
using Braderio.UIBase;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using Solvavio.Interfaces;
using Wizard;
using Xunit;
using UIControls;
using UIControls.StyledControls;
using UIControls.HelpSystem;
using Ed = LanleNo.NewSolvavioEditControl;
using Radio = UIControls.StyledControls.StyledRadioButton;

/// <summary>
/// Parallelization is off because the tests share the process's open forms, static managers,
/// environment variables, helper timer list and temporary folder.
/// </summary>
[CollectionDefinition("Wizard", DisableParallelization = true)]
public class WizardCollection { }

/// <summary>The wizard (011) as LaunchWizard builds it, shown (not modal) and driven through its
/// pages' buttons, on a 2 s testsrc+sine clip made here with ffmpeg; a trial licence.</summary>
[Collection("Wizard")]
public class WizardTests : IDisposable
{
	/// <summary>
	/// The folder name includes the process id, so two runs on one machine keep separate files,
	/// while all tests of a single run share one clip.
	/// </summary>
	static readonly string Dir = Path.Combine(Path.GetTempPath(), "wizardtests-" + Process.GetCurrentProcess().Id);
	static readonly string Clip = Path.Combine(Dir, "clip.avi");
	/// <summary>
	/// This holds the wizard under test; Launch sets it, and so does LaunchModal's timer. Dispose
	/// closes it.
	/// </summary>
	SolvavioWizardBase m_wizard;

	/// <summary>
	/// Reports trial status and drops every LicenseChanged handler, so no licence change is ever
	/// raised; this is why the title reads "trial version" and the export types are restricted.
	/// </summary>
	class Trial : ILicenseManager
	{
		public ProductStatus ProductStatus => ProductStatus.Trial;
		public string ReasonForRevertToTrial => "";
		public event LicenseChangedDelegate LicenseChanged { add { } remove { } }
		public void RefreshLicense() { }
		public void ShowLicensingDialog(IWin32Window parent) { }
	}
	/// <summary>
	/// Offers no splash image and an empty link for every point.
	/// </summary>
	class Splash : ISplashManager
	{
		public Image SplashImage => null;
		public string LookupURL(int x, int y) => "";
		public event SplashScreenChangedDelegate SplashScreenChanged { add { } remove { } }
	}

	/// <summary>The test host has no entry assembly, whose company, title and version the program
	/// reads (InfoPanel, intro page): an emitted one with the exe's, run once.</summary>
	static WizardTests()
	{
		// The folder must exist before the emitted assembly is saved into it.
		Directory.CreateDirectory(Dir);
		// The program's assembly is found through a type it contains.
		var exe = typeof(Solvavio.Properties.Resources).Assembly;
		// The version is copied so that the version label shows the program's own version.
		var name = new AssemblyName("WizardTestsEntry") { Version = exe.GetName().Version };
		// RunAndSave with Dir as the target folder lets the later Save write the file there.
		var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.RunAndSave, Dir);
		// For the company and title attributes, this reads the value of the first public property
		// of the program's attribute and passes it to the attribute's one-string constructor.
		foreach (var a in new[] { typeof(AssemblyCompanyAttribute), typeof(AssemblyTitleAttribute) })
			ab.SetCustomAttribute(new CustomAttributeBuilder(a.GetConstructor(new[] { typeof(string) }),
				new object[] { a.GetProperties()[0].GetValue(exe.GetCustomAttributes(a, false)[0]) }));
		// The module's file name matches the name given to Save, so the assembly is written as a
		// single file.
		var tb = ab.DefineDynamicModule("WizardTestsEntry", "WizardTestsEntry.exe").DefineType("P");
		// Main takes no arguments and only returns, so running the assembly has no other effect.
		var main = tb.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(void), Type.EmptyTypes);
		main.GetILGenerator().Emit(OpCodes.Ret);
		tb.CreateType();
		// The entry point is set after CreateType, once the method's type is complete.
		ab.SetEntryPoint(main);
		ab.Save("WizardTestsEntry.exe");
		// ExecuteAssembly makes the first assembly executed in the domain the one GetEntryAssembly
		// returns. The guard leaves an existing entry assembly untouched.
		if (Assembly.GetEntryAssembly() == null)
			AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(Dir, "WizardTestsEntry.exe"));
	}

	public WizardTests()
	{
		TestResources.Ensure();
		// Both managers are in place before any wizard is built, because every test builds a new
		// one.
		ObjectBroker.LicenseManager = new Trial();
		ObjectBroker.SplashManager = new Splash();
		Directory.CreateDirectory(Dir);
		// The clip is made only if it is missing. It holds a 160x120 test pattern at 25 fps with a
		// 440 Hz tone, both 2 s long, stored as MPEG-4 video with 16-bit PCM audio in AVI. The
		// tests check the 2.0 s length and trim it to 1.0 s.
		if (!File.Exists(Clip))
			TestResources.Succeed("ffmpeg", "-v error -y -f lavfi -i testsrc=size=160x120:rate=25:duration=2 -f lavfi -i sine=frequency=440:duration=2 -c:v mpeg4 -q:v 2 -c:a pcm_s16le -shortest " + Clip);
		// This removes the session a previous test may have saved, which the next start would
		// otherwise offer to resume.
		File.Delete(StateFile);
		// A dialog nobody answers would hang the run: after 90 s every modal window is cancelled.
		m_watchdog = new Timer { Interval = 90000 };
		// The first tick fires after 90 s. After that, each tick comes one second later, so any
		// dialog that opens late is also cancelled within a second.
		m_watchdog.Tick += (s, e) =>
		{
			m_watchdog.Interval = 1000;
			// ToList takes a copy before any DialogResult is set, because closing a form changes
			// OpenForms.
			foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = DialogResult.Cancel;
		};
		m_watchdog.Start();
	}

	Timer m_watchdog;

	// Answering timers that found nothing to answer must not answer the next test's dialogs.
	static readonly List<Timer> sm_timers = new List<Timer>();

	/// <summary>
	/// Every helper timer is recorded here, so Dispose also ends timers whose dialog never appeared
	/// and which are still polling.
	/// </summary>
	static Timer NewTimer(int interval)
	{
		var timer = new Timer { Interval = interval };
		sm_timers.Add(timer);
		return timer;
	}

	public void Dispose()
	{
		// The watchdog goes first, so it cannot cancel anything while the test is being torn down.
		m_watchdog.Dispose();
		// The list is static, so it is cleared after disposing, and the next test starts with only
		// its own timers.
		sm_timers.ForEach(t => t.Dispose());
		sm_timers.Clear();
		if (m_wizard != null) { m_wizard.Close(); m_wizard.Dispose(); }
		// LaunchWizard keeps the closed wizard, whose tooltip timer would go on running.
		Wizard.Wizard.m_wizard_form?.Dispose();
		// ToList copies the tooltip forms first, because Close removes each one from OpenForms.
		foreach (var tip in Application.OpenForms.OfType<UIControls.HelpSystem.frmCustomTooltip>().ToList()) tip.Close();
		// The file is deleted here as well as at the start, so a session saved by this test does
		// not outlast it.
		File.Delete(StateFile);
	}

	/// <summary>
	/// The saved session lives next to the executable, at the application's startup path.
	/// </summary>
	static string StateFile => Path.Combine(Application.StartupPath, "state.bin");

	/// <summary>As LaunchWizard: the form, its timers and managers, shown (not modal).</summary>
	SolvavioWizardBase Launch()
	{
		// The wizard reads its settings from this table; ForceLogo starts out false.
		var vars = new Hashtable { { "ForceLogo", false } };
		m_wizard = new SolvavioWizardBase(new Wizard.Wizard(), null, vars);
		// The private setup method is invoked by reflection, and it runs before Show, as the
		// summary's "as LaunchWizard" requires.
		typeof(SolvavioWizardBase).GetMethod("InitializeComponentsExplicitly", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_wizard, null);
		DisposeIntroTimerOnClose(m_wizard);
		m_wizard.Show();
		// Pumping for 200 ms lets the shown form lay out and handle its first messages before the
		// test clicks anything.
		TestResources.Pump(200);
		return m_wizard;
	}

	/// <summary>The intro page's update timer belongs to no container and would tick on after its
	/// wizard is gone: it goes when the wizard closes.</summary>
	static void DisposeIntroTimerOnClose(SolvavioWizardBase wizard)
	{
		// The handler runs when the form closes. Single throws unless exactly one intro page is
		// among the wizard's direct controls.
		wizard.FormClosed += (s, e) =>
		{
			// The private tmrUpdate field is read from the page's Functionality object, and the
			// null check skips disposal when the field holds no timer.
			var intro = wizard.Controls.OfType<wizPage1_Intro>().Single().Functionality;
			((Timer)intro.GetType().GetField("tmrUpdate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(intro))?.Dispose();
		};
	}

	/// <summary>Moves the editor to a time and waits, as a user does, until the frame there is shown
	/// (the frame of the place left may still come in first, and with it its time).</summary>
	void Seek(double time)
	{
		// Because of the |=, once the wanted frame has been reported the flag stays set, even if
		// an older frame is reported after it.
		bool shown = false;
		// A frame counts if its time is within 0.05 s of the target. Seeking to 0.5 accepts 0.48
		// or 0.52, which are 25 fps frames, but not the 0.0 frame left behind.
		Ed.DoubleValueCallback frame = t => shown |= Math.Abs(t - time) < 0.05;
		m_wizard.EditControl.OnFrameChanged += frame;
		m_wizard.EditControl.CurrentTime = time;
		// The seek must show its frame within 5 s.
		Assert.True(TestResources.Until(() => shown, 5));
		// The handler is removed so that later seeks report only to their own handlers.
		m_wizard.EditControl.OnFrameChanged -= frame;
	}

	/// <summary>
	/// The search covers all descendants and takes the first control of type T with that name.
	/// First throws if there is none, which fails the test.
	/// </summary>
	T Find<T>(string name) where T : Control => (T)m_wizard.Controls.Find(name, true).First(c => c is T);
	void Click(string name) => TestResources.Click(Find<Control>(name));
	/// <summary>
	/// The index is a position among the controls that are wizard pages, in Controls order. The
	/// tests compare it with CurrentPage.
	/// </summary>
	Control Page(int index) => m_wizard.Controls.OfType<WizardBase.IWizardPage>().Cast<Control>().ElementAt(index);

	/// <summary>Answers the next StyledMessageBox (or the next few, one after another) with the given
	/// button and returns their texts.</summary>
	static Func<string> Answer(DialogResult answer, int count = 1)
	{
		// Each answered box adds its title and lines to this list.
		var texts = new List<string>();
		// The box answered last may still be visible while it closes, so it is skipped on later
		// ticks.
		Form last = null;
		// The timer must start before the click that opens the box, because that click blocks
		// until the box is answered.
		var timer = NewTimer(50);
		timer.Tick += (s, e) =>
		{
			var box = Application.OpenForms.OfType<StyledMessageBox>().FirstOrDefault(f => f.Visible && f != last);
			// A tick already queued when the timer stopped still runs, and the Enabled check makes
			// it do nothing.
			if (box == null || !timer.Enabled) return;
			// The check runs before the add. With count 2, the first tick sees 0+1≠2 and keeps
			// polling, and the second sees 1+1=2 and stops.
			if (texts.Count + 1 == count) timer.Stop();
			last = box;
			// The message lines come from the private m_lines field, since the box's title alone
			// does not hold them.
			texts.Add(box.Text + ": " + string.Join("\n", (string[])typeof(StyledMessageBox).GetField("m_lines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box)));
			box.DialogResult = answer;
		};
		timer.Start();
		// Null means no box was answered, which lets tests assert that no message appeared.
		return () => texts.Count == 0 ? null : string.Join("\n", texts);
	}

	/// <summary>Types the files into Mono's open dialog when it shows, and presses Open (null: Cancel).</summary>
	static List<string> ChooseFiles(string names)
	{
		// This collects the entries of every combo box in the dialog, including the file type
		// list. The caller reads it after the dialog closes.
		var offered = new List<string>();
		// The dialog starts in Dir, so names without a folder, such as the quoted picture names,
		// are resolved there.
		Solvavio.Interfaces.Properties.Settings.Default.SourcePath = Dir;
		var timer = NewTimer(100);
		timer.Tick += (s, e) =>
		{
			// A file dialog is any visible modal form other than a message box or the wizard.
			var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !(f is StyledMessageBox) && !(f is SolvavioWizardBase));
			if (dialog == null || !timer.Enabled) return;
			timer.Stop();
			var label = dialog.Controls.OfType<Label>().First(l => l.Text == "File name:");
			// The name box is the plain ComboBox closest in height to the "File name:" label. The
			// exact type test leaves out any subclass of ComboBox.
			var name = dialog.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => Math.Abs(c.Top - label.Top)).First();
			foreach (var c in dialog.Controls.OfType<ComboBox>()) offered.AddRange(c.Items.Cast<object>().Select(o => o.ToString()));
			// Several files can be given as space-separated quoted names.
			name.Text = names;
			// With null names the dialog is cancelled. Otherwise Open or Save is pressed, so the
			// same helper also works for the export's save dialog.
			dialog.Controls.OfType<Button>().First(b => names == null ? b.Text == "Cancel" : b.Text == "Open" || b.Text == "Save").PerformClick();
		};
		timer.Start();
		return offered;
	}

	/// <summary>Intro page, Open a video with the clip: the Mode page.</summary>
	SolvavioWizardBase OpenClip()
	{
		Launch();
		// The answering timer has to be running before the click that opens the dialog.
		ChooseFiles(Clip);
		Click("cmdP1Next");
		Assert.Equal(1, m_wizard.CurrentPage);
		return m_wizard;
	}

	/// <summary>Open the clip, choose Expert: the Fix page.</summary>
	void OpenExpert()
	{
		OpenClip();
		// Setting Checked directly has the same effect as clicking the Expert choice.
		Find<Radio>("rbExpert").Checked = true;
		Click("cmdNext");
	}

	[Fact]
	public void StartShowsTheIntroPageWithVersionAndTrial()
	{
		// The title shows the trial status that the Trial class reports.
		Assert.Equal("Video Wizard (trial version)", Launch().Text);
		Assert.True(m_wizard.CurrentPage == 0 && Page(0).Visible);
		Assert.True(Find<Label>("lblTrial").Visible);
		Assert.StartsWith("v", Find<Label>("lblVersion").Text);
		Assert.Equal("Welcome to the Video Wizard", Find<Label>("lblWelcome").Text);
		Assert.True(Find<Control>("cmdP1Next").Visible && Find<Control>("cmdP1Next2").Visible);
	}

	/// <summary>Whether the control, drawn as it is shown, has a patch of the colour (a thumbnail's).</summary>
	static bool Shows(Control c, Color color)
	{
		using (var bmp = new Bitmap(c.Width, c.Height))
		{
			// The control is drawn offscreen, so the test does not depend on the window being
			// uncovered.
			c.DrawToBitmap(bmp, new Rectangle(Point.Empty, c.Size));
			int n = 0;
			for (int x = 0; x < bmp.Width; x++)
				for (int y = 50; y < bmp.Height - 23; y++) // between the scroll buttons
					if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
			// More than 1000 matching pixels count as a patch. A 40x30 thumbnail drawn at its own
			// size has 1200.
			return n > 1000;
		}
	}

	/// <summary>The intro page lists the recent videos (a list of its own here) with their thumbnails
	/// and, after a click on its switch, the site's featured videos (VIDEO_SITE_DIR).</summary>
	[Fact]
	public void IntroPageListsTheRecentAndTheFeaturedVideosWithTheirThumbnails()
	{
		// The old site variable and recent list are kept so the finally block can restore them.
		string site = Path.Combine(Dir, "featured"), list = Path.Combine(Dir, "intro-mru.xml"), oldSite = Environment.GetEnvironmentVariable("VIDEO_SITE_DIR");
		var oldMru = Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder;
		// Files left by an earlier run are removed, so the site and the list start empty.
		if (Directory.Exists(site)) Directory.Delete(site, true);
		File.Delete(list);
		// Each thumbnail is a 40x30 bitmap filled with a single colour.
		Func<Color, Bitmap> thumbnail = color => { var b = new Bitmap(40, 30); using (var g = Graphics.FromImage(b)) g.Clear(color); return b; };
		Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", site);
		try
		{
			// A list of its own means the intro shows exactly these three entries, all with red
			// thumbnails.
			Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder = new Solvavio.VideoFinder.MRUVideoFinder(list);
			foreach (string path in new[] { "a.avi", "b.avi", Clip })
				Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder.AddVideo(path, thumbnail(Color.Red));
			// The clip goes on the site with the title "Featured" and no thumbnail.
			new VideoSite.Site(site).Put(Clip, "Featured", "", null);
			Launch();
			var videos = Find<UploadedVideoList>("lstVideos");
			TestResources.Pump(700); // the featured videos are fetched on a thread of their own
			// The site thread has 700 ms to finish. In recent mode the red thumbnails show, and
			// the silver empty box does not.
			Assert.True(videos.Visible && Shows(videos, Color.Red) && !Shows(videos, Color.Silver));
			// The third video's title (its entry less the 4 px gap) ends above the down button.
			var shown = (List<Rectangle>)typeof(UploadedVideoList).GetField("m_hit_rects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(videos);
			var down = (Rectangle)typeof(UploadedVideoList).GetField("m_scroll_down_ht_rect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(videos);
			// The pitch between entries is shown[1].Top - shown[0].Top. For example, tops of 0, 60
			// and 120 require 120+60-4=176 to be at or above the down button's top.
			Assert.True(shown.Count == 3 && shown[2].Top + shown[1].Top - shown[0].Top - 4 <= down.Top);
			var change = (Rectangle)typeof(UploadedVideoList).GetField("m_mode_switch_rect", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(videos);
			Cursor.Position = Point.Empty;
			// OnMouseUp is invoked with a left-button point 2 px inside the switch's rectangle, as
			// a click there would send it.
			typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(videos, new object[] { new MouseEventArgs(MouseButtons.Left, 1, change.X + 2, change.Y + 2, 0) });
			TestResources.Pump(100);
			Assert.True(Shows(videos, Color.Silver) && !Shows(videos, Color.Red)); // the site keeps no thumbnail: its empty box
		}
		finally
		{
			// Restoring both values lets later tests see the original site and recent list, even
			// if an assertion failed.
			Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", oldSite);
			Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder = oldMru;
		}
	}

	[Fact]
	public void OpenAVideoGoesToModePicturesMakeASlideshowAndANonVideoShowsLoadFailed()
	{
		OpenClip();
		Assert.True(Page(1).Visible);
		// Opening a video records its path and leaves slideshow mode off.
		Assert.Equal(Tuple.Create((object)Clip, false), Tuple.Create(m_wizard.Variables["FilePath"], m_wizard.SlideshowMode));
		Assert.Equal(2.0, m_wizard.EditControl.SourceFileDuration, 1);
		m_wizard.Close();

		// Three blank 160x120 PNG files serve as the pictures.
		var pics = new[] { "pic1.png", "pic2.png", "pic3.png" }.Select(n => Path.Combine(Dir, n)).ToArray();
		foreach (string png in pics)
			using (var bmp = new Bitmap(160, 120)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
		Launch();
		// The names carry no folder, because SourcePath points the dialog at Dir.
		ChooseFiles(string.Join(" ", pics.Select(p => "\"" + Path.GetFileName(p) + "\""))); // several picked at once
		Click("cmdP1Next2");
		// Choosing pictures skips straight to page 3 in Expert mode, in slideshow mode.
		Assert.Equal(Tuple.Create(true, WizardMode.Expert, 3), Tuple.Create(m_wizard.SlideshowMode, m_wizard.Mode, m_wizard.CurrentPage));
		// The order is sorted before comparing, so the order of the picked files does not matter.
		Assert.Equal(pics, ((string[])m_wizard.Variables["ImageList"]).OrderBy(p => p));
		m_wizard.Close();

		string bad = Path.Combine(Dir, "notavideo.avi");
		// The file has a video extension but holds text, so loading it fails.
		File.WriteAllText(bad, "not a video");
		Launch();
		ChooseFiles(bad);
		// The error box is answered No, and the wizard then stays on the intro page.
		var message = Answer(DialogResult.No);
		Click("cmdP1Next");
		Assert.Contains("The video could not be loaded.", message());
		Assert.True(m_wizard.CurrentPage == 0 && Page(0).Visible);
	}

	/// <summary>Open a video, Cancel, then Next: the next page, no error box.</summary>
	[Fact]
	public void OpenAVideoCancelledThenNextGoesToTheNextPage()
	{
		Launch();
		// Cancelling the file dialog leaves the wizard on the intro page.
		ChooseFiles(null);
		Click("cmdP1Next");
		Assert.True(m_wizard.CurrentPage == 0 && Page(0).Visible);
		// The answering timer is armed so that any error box is caught. A null result proves that
		// none appeared.
		var error = Answer(DialogResult.OK);
		Click("cmdNext");
		Assert.Null(error());
		Assert.True(m_wizard.CurrentPage == 1 && Page(1).Visible);
	}

	[Fact]
	public void ModeEasyOrExpertWithAStylePreviewIsRememberedAtTheNextStart()
	{
		// Expert runs first and Easy second, so the second pass shows that the choice changes
		// between starts.
		foreach (var mode in new[] { WizardMode.Expert, WizardMode.Easy })
		{
			OpenClip();
			Find<Radio>(mode == WizardMode.Easy ? "rbEasy" : "rbExpert").Checked = true;
			var style = Find<ComboBox>("cmbStyle");
			Assert.True(style.Items.Count > 1);
			// The second style is chosen, and the preview should now show its overlays.
			style.SelectedIndex = 1;
			Assert.Equal(style.Items[1], StyleDefinitionManager.CurrentTemplate.Name);
			Assert.True(m_wizard.EditControl.Overlays.Count > 0);
			Click("cmdNext");
			Assert.Equal(2, m_wizard.CurrentPage);
			Assert.Equal(mode, m_wizard.Mode);
			m_wizard.Close();
			// The new start remembers the mode chosen in the previous one.
			OpenClip();
			Assert.True(Find<Radio>(mode == WizardMode.Easy ? "rbEasy" : "rbExpert").Checked);
			m_wizard.Close();
		}
	}

	[Fact]
	public void FixTrimsRotatesSetsAspectAndStabilises()
	{
		OpenExpert();
		var ed = m_wizard.EditControl;
		Click("btnTrim");
		// The range from 0.5 s to 1.5 s is marked and cut, so the 2.0 s timeline becomes 1.0 s.
		Seek(0.5); Click("btnStart");
		Seek(1.5); Click("btnEnd");
		Click("btnCut");
		Assert.Equal(1.0, ed.Timeline.TotalDuration, 1);
		// Undo restores the full 2.0 s, and the same cut is then made again and kept.
		Click("btnUndo");
		Assert.Equal(2.0, ed.Timeline.TotalDuration, 1);
		Seek(0.5); Click("btnStart");
		Seek(1.5); Click("btnEnd");
		Click("btnCut");
		Click("cmdNext");
		Assert.Equal(1.0, ed.Timeline.TotalDuration, 1);

		Click("btnRotate");
		Find<Radio>("rbRotate90").Checked = true;
		Click("cmdNext");
		// Choosing 90 degrees and pressing Next sets the orientation to Rotate90FlipNone.
		Assert.Equal(RotateFlipType.Rotate90FlipNone, ed.OrientationFix);
		Click("btnAspect");
		Find<Radio>("rbNoBorders").Checked = true;
		Click("cmdNext");
		Assert.True(ed.StretchToFit);

		Assert.True(Find<Control>("btnShake").Visible);
		Click("btnShake");
		// The reference box, 40x40 at (60,40), lies inside the 160x120 frame.
		ed.CurrentTime = 0;
		ed.StabilizationReference = new Rectangle(60, 40, 40, 40); // as a box dragged on the video
		Click("btnStabilize");
		// While stabilising runs, the button reads Stop. It reads Stabilize again once the run
		// ends, which may take up to 30 s.
		Assert.Equal("Stop", Find<Control>("btnStabilize").Text);
		Assert.True(TestResources.Until(() => Find<Control>("btnStabilize").Text == "Stabilize", 30));
		Assert.Equal("Ready", Find<Control>("lblStabStatus").Text);
		Assert.True(ed.StabilizationLimits.Count > 0);
	}

	/// <summary>Start again with the Trim panel open: the intro's Back and Next, and Next goes on.</summary>
	[Fact]
	public void StartAgainFromAnOpenPanelGivesTheIntroBackAndNext()
	{
		OpenExpert();
		Click("btnTrim");
		// The answering timer is armed before the step button that asks whether to go back.
		var restart = Answer(DialogResult.OK);
		Click("btnStep0");
		Assert.Contains("Going back to the start", restart());
		// After going back, the buttons are in wizard mode and read Back and Next, even though a
		// panel was open.
		Assert.Equal(Tuple.Create(0, true, "Back", "Next"), Tuple.Create(m_wizard.CurrentPage, m_wizard.ButtonsAreInWizardMode, Find<Control>("cmdBack").Text, Find<Control>("cmdNext").Text));
		Click("cmdNext");
		Assert.True(m_wizard.CurrentPage == 1 && Page(1).Visible);
	}

	/// <summary>
	/// The mode is turned into a word so the log lines can name it.
	/// </summary>
	string Mode => m_wizard.Mode == WizardMode.Easy ? "Easy" : "Expert";
	/// <summary>
	/// Unlike Find, this takes the first descendant with the name, whatever its type, and only
	/// under the given root.
	/// </summary>
	static Control In(Control root, string name) => root.Controls.Find(name, true).First();

	/// <summary>LaunchWizard itself (modal), driven from a timer once the wizard shows.</summary>
	void LaunchModal(Action drive)
	{
		// The static field is cleared, so the timer only picks up the form this launch creates.
		Wizard.Wizard.m_wizard_form = null;
		var timer = NewTimer(100);
		timer.Tick += (s, e) =>
		{
			// The field is read on every tick and stored in m_wizard, so the helpers act on the
			// modal wizard.
			m_wizard = Wizard.Wizard.m_wizard_form as SolvavioWizardBase;
			if (m_wizard == null || !m_wizard.Visible || !timer.Enabled) return;
			timer.Stop();
			DisposeIntroTimerOnClose(m_wizard);
			// The driving code runs inside the modal loop of LaunchWizard, which returns only
			// after the wizard closes.
			drive();
		};
		timer.Start();
		object wizard;
		Assert.True(Wizard.Wizard.LaunchWizard(out wizard, null, false));
	}

	[Fact]
	public void NavigationAndClosingMidWaySavesAndTheNextStartResumes()
	{
		// The answer readers are set inside the driving code and read after LaunchWizard returns.
		Func<string> save = null, resume = null, finish = null;
		var seen = new List<string>(); Action<string> log = seen.Add;
		LaunchModal(() =>
		{
			ChooseFiles(Clip);
			Click("cmdP1Next");
			Click("cmdBack");
			log("back " + m_wizard.CurrentPage);
			ChooseFiles(Clip);
			Click("cmdP1Next");
			Find<Radio>("rbEasy").Checked = true;
			Click("cmdNext");
			// In Easy mode, the switch-mode button shows and step 3 is hidden. This is logged as
			// "True False".
			log("next " + m_wizard.CurrentPage + " " + Mode + " " + Find<Control>("cmdSwitchMode").Visible + " " + Find<Control>("btnStep3").Visible);
			// Steps 2, 4 and 1 lead to pages 3, 5 and 2.
			foreach (var step in new[] { "btnStep2", "btnStep4", "btnStep1" })
			{
				Click(step);
				log(step + " " + m_wizard.CurrentPage);
			}
			Click("cmdSwitchMode");
			// After switching to Expert, the wizard is still on page 2, with both the expert label
			// and step 3 visible.
			log("expert " + m_wizard.CurrentPage + " " + Mode + " " + Find<Control>("lblExpertMode").Visible + " " + Find<Control>("btnStep3").Visible);
			Click("btnTrim");
			Seek(0.5); Click("btnStart");
			Seek(1.5); Click("btnEnd");
			Click("btnCut");
			Click("cmdNext");
			// Yes to the save question writes the session to StateFile.
			save = Answer(DialogResult.Yes);
			// The Cancel pressed is the one inside BackgroundImageControl1, which closes the
			// wizard mid-way.
			TestResources.Click(In(Find<Control>("BackgroundImageControl1"), "cmdCancel"));
		});
		// The log records the whole path: back to page 0, on to page 2 in Easy mode, then through
		// the step buttons, and finally a switch to Expert.
		Assert.Equal(new[] { "back 0", "next 2 Easy True False", "btnStep2 3", "btnStep4 5", "btnStep1 2", "expert 2 Expert True True" }, seen);
		Assert.Contains("Do you want to save your work", save());
		Assert.True(File.Exists(StateFile));

		LaunchModal(() =>
		{
			// The resume question comes with the intro's Next, so its answer is armed before that
			// click.
			resume = Answer(DialogResult.Yes);
			Click("cmdP1Next");
			// The resumed session returns to page 2 in Expert mode with the 1.0 s timeline, and
			// the state file is gone.
			log("resumed " + m_wizard.CurrentPage + " " + Mode + " " + m_wizard.EditControl.Timeline.TotalDuration.ToString("0.0") + " " + File.Exists(StateFile));
			// Leftover content is written to the state file, and Finish must remove it without
			// showing any box.
			File.WriteAllText(StateFile, "left from before");
			finish = Answer(DialogResult.No);
			Click("cmdFinish");
		});
		Assert.Contains("unfinished work", resume());
		Assert.Equal("resumed 2 Expert 1.0 False", seen.Last());
		Assert.False(File.Exists(StateFile));
		Assert.Null(finish());
	}

	string[] Texts(Ed.OverlaySubType type) =>
		m_wizard.EditControl.Overlays.Values.Where(o => o.subType == type && o.text != null).Select(o => o.text.text).ToArray();

	/// <summary>Types a text into a page's overlay editor and presses its Add/Apply button.</summary>
	void Apply(string editor, string text)
	{
		var props = Find<OverlayPropsControl>(editor);
		// The text is set on the editor control, and btnApply is found inside that control.
		props.Text = text;
		TestResources.Click(In(props, "btnApply"));
	}

	/// <summary>Apply's preview: it plays and then stops.</summary>
	void Previewed()
	{
		// The preview must start within 2 s and end within 15 s.
		Assert.True(TestResources.Until(() => m_wizard.EditControl.IsPlaying, 2), "no preview");
		Assert.True(TestResources.Until(() => !m_wizard.EditControl.IsPlaying, 15), "the preview goes on");
	}

	string[] Rows(string list)
	{
		var items = Find<NewOverlayList>(list).ListView.ListItems;
		// The last row is the "add new" row, so it is left out. Data[0] is each row's first
		// column.
		return items.Take(items.Count - 1).Select(i => i.Data[0]).ToArray();
	}

	/// <summary>Selects a row of an overlay list as a click on it does (-1: the "add new" row).</summary>
	StyledListView Select(string list, int row)
	{
		var view = Find<NewOverlayList>(list).ListView;
		// An index of -1 selects the last row, which is the "add new" row.
		view.SelectedIndex = row < 0 ? view.ListItems.Count - 1 : row;
		// The private OnSelectionChanged is invoked so the list's handlers run as they would after
		// a click.
		typeof(StyledListView).GetMethod("OnSelectionChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, null);
		return view;
	}

	/// <summary>Chooses an entry of a list's own context menu on the given row.</summary>
	void Menu(string list, int row, string id)
	{
		var view = Select(list, row);
		var menu = (AdvancedContextMenu)view.ContextMenuStrip;
		// The menu is shown at (5,5) on the list and pumped briefly before the item with the given
		// id is clicked.
		menu.Show(view, new Point(5, 5));
		TestResources.Pump(20);
		menu.ChildByID(id).PerformClick();
		menu.Close();
	}

	[Fact]
	public void StyleAddsEditsMovesAndDeletesTitlesCaptionsAndCredits()
	{
		OpenExpert();
		Click("btnStep2");
		// Step 2 leads to page 3.
		Assert.Equal(3, m_wizard.CurrentPage);
		var ed = m_wizard.EditControl;
		// This holds the start-title type that the title checks use.
		var T = Ed.OverlaySubType.StartTitle;

		Click("btnTitles");
		Find<Radio>("rbTitlesFreeze").Checked = true;
		Apply("titleProperties", "First");
		Previewed();
		// Selecting the "add new" row makes Apply add a second title.
		Select("titleList", -1);
		Apply("titleProperties", "Second");
		Assert.Equal(new[] { "First", "Second" }, Texts(T));
		Assert.Equal(Ed.TransitionType.Freeze, ed.StartTransition.type);
		Select("titleList", 0);
		// With row 0 selected, Apply changes that title instead of adding one.
		Apply("titleProperties", "First!");
		Assert.Equal(new[] { "First!", "Second" }, Rows("titleList"));
		Menu("titleList", 0, "MOVE_DOWN");
		Assert.Equal(new[] { "Second", "First!" }, Rows("titleList"));
		// After the move, row 1 holds "First!", which is the title deleted here.
		Menu("titleList", 1, "DELETE");
		Assert.Equal(new[] { "Second" }, Texts(T));
		Find<Radio>("rbTitlesFadeUp").Checked = true;
		Select("titleList", 0);
		// Re-applying the title with fade-up chosen changes the start transition to Dissolve.
		Apply("titleProperties", "Second");
		Assert.Equal(Ed.TransitionType.Dissolve, ed.StartTransition.type);
		Click("cmdNext");

		Click("btnCaptions");
		// The caption is placed at 0.5 s on the timeline.
		ed.CurrentTime = 0.5;
		Apply("captionsProperties", "A caption");
		Assert.Equal(new[] { "A caption" }, Texts(Ed.OverlaySubType.Caption));
		Menu("captionsList", 0, "DELETE");
		Assert.Empty(Texts(Ed.OverlaySubType.Caption));
		// This caption is applied after the delete and should remain after Next.
		Apply("captionsProperties", "Kept caption");
		Click("cmdNext");

		Click("btnCredits");
		Find<Radio>("rbCreditsCut").Checked = true;
		Apply("creditsProperties", "The end");
		Previewed();
		Assert.Equal(new[] { "The end" }, Texts(Ed.OverlaySubType.EndCredit));
		Assert.Equal(Ed.TransitionType.Cut, ed.EndTransition.type);
		Click("cmdNext");
		// Pressing Next keeps the changes made on each panel.
		Assert.Equal(new[] { "Second" }, Texts(T));
		Assert.Equal(new[] { "Kept caption" }, Texts(Ed.OverlaySubType.Caption));
	}

	/// <summary>
	/// The search covers only page 4, which step 3 leads to.
	/// </summary>
	Control Sfx(string name) => In(Page(4), name);

	[Fact]
	public void SfxLogoUrlSubtitlesFaceBlurAndAudio()
	{
		string logo = Path.Combine(Dir, "logo.png"), subs = Path.Combine(Dir, "subs.xml"), tone = Path.Combine(Dir, "tone.wav"), exported = Path.Combine(Dir, "audio.wav");
		using (var bmp = new Bitmap(32, 24)) bmp.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
		// The file holds two subtitles, at 0.2 s and 0.1 s, with an offset of 1 between them. The
		// second one is red.
		File.WriteAllText(subs, "<SubtitleList><Subtitle><Text>Loaded one</Text><Time>0.2</Time></Subtitle><Offset>1</Offset><Subtitle><Text>Loaded two</Text><Time>0.1</Time><TextColor>red</TextColor></Subtitle></SubtitleList>");
		// The replacement sound is a 2 s tone at 880 Hz.
		TestResources.Succeed("ffmpeg", "-v error -y -f lavfi -i sine=frequency=880:duration=2 " + tone);
		File.Delete(exported);
		OpenExpert();
		Click("btnStep3");
		Assert.Equal(4, m_wizard.CurrentPage);
		var ed = m_wizard.EditControl;

		Click("btnBranding");
		// The answering timer must be running before the image box is clicked, because that click
		// opens the dialog.
		ChooseFiles(logo);
		TestResources.Click(Sfx("pbImage"));
		((Radio)Sfx("rbBottomLeft")).Checked = true;
		Sfx("txtURL").Text = "www.example.com";
		((ColorPicker)Sfx("ColorPicker0")).Value = Color.Red;
		TestResources.Click(Sfx("btnApply"));
		Click("cmdNext");
		// The logo sits bottom left and keeps the 32x24 size of the chosen file.
		Assert.Equal(Tuple.Create(Ed.Horizontal.Left, Ed.Vertical.Bottom, new Size(32, 24)),
			Tuple.Create(ed.Logo.horiz, ed.Logo.vert, ed.Logo.sourceImage.Size));
		Assert.Equal(Tuple.Create("www.example.com", Color.Red.ToArgb()), Tuple.Create(ed.Url.text.text, ed.Url.text.textColor.ToArgb()));

		Click("btnSubtitles");
		// The typed subtitle starts at 1.0 s, which is checked below to two decimal places.
		ed.CurrentTime = 1.0;
		Apply("subtitlesProperties", "Typed");
		Previewed(); // and stands at the subtitle's start again, where Save re-applies it
		ChooseFiles(subs);
		TestResources.Click(Sfx("btnLoad"));
		Click("cmdNext");
		var sub = ed.Overlays.Values.Where(o => o.subType == Ed.OverlaySubType.Subtitle).ToList();
		// The texts are sorted before comparing, because the overlay order is not fixed.
		Assert.Equal(new[] { "Loaded one", "Loaded two", "Typed" }, sub.Select(o => o.text.text).OrderBy(t => t));
		Assert.Equal(Color.Red.ToArgb(), sub.First(o => o.text.text == "Loaded two").text.textColor.ToArgb());
		Assert.Equal(1.0, sub.First(o => o.text.text == "Typed").appearances[0].startState.timeIndex, 2);
		// Cancel puts back a deleted subtitle, and takes out those a file loaded
		Click("btnSubtitles");
		// The delete is made in the panel and then undone by Back, so the count stays at 3.
		Menu("subtitlesList", 0, "DELETE");
		Click("cmdBack");
		Assert.Equal(3, Texts(Ed.OverlaySubType.Subtitle).Length);
		Click("btnSubtitles");
		ChooseFiles(subs);
		// The file is loaded a second time, and Back removes its subtitles again, so the count
		// still stays at 3.
		TestResources.Click(Sfx("btnLoad"));
		Click("cmdBack");
		Assert.Equal(3, Texts(Ed.OverlaySubType.Subtitle).Length);

		Click("btnDFace");
		Assert.True(Sfx("lblDFaceNoExport").Visible); // a trial does not export face blur
		// Opening the face-blur panel switches the editor into face-blur editing.
		Assert.Equal(Ed.ControlMode.EditDFace, ed.CurrentControlMode);
		Click("cmdNext");

		Click("btnAudio");
		((Radio)Sfx("radioAudioRemove")).Checked = true;
		Click("cmdBack"); // Cancel keeps the sound
		Assert.False(ed.ExcludeAudio);
		Click("btnAudio");
		((Radio)Sfx("radioAudioReplace")).Checked = true;
		ChooseFiles(tone);
		// The button opens the file dialog that the timer above answers with the tone.
		TestResources.Click(Sfx("btnAudioFile"));
		Click("cmdNext");
		// The replacement file is set, and the sound is not marked as removed.
		Assert.Equal(Tuple.Create(tone, false), Tuple.Create(ed.ReplacementAudioFile, ed.ExcludeAudio));
		Click("btnAudio");
		((Radio)Sfx("radioAudioRemove")).Checked = true;
		Click("cmdNext");
		Assert.True(ed.ExcludeAudio);
		Click("btnAudio");
		((Radio)Sfx("radioKeepAudio")).Checked = true;
		ChooseFiles(exported);
		// The sound is exported to a file while the progress bar is shown.
		TestResources.Click(Sfx("btnExportAudio"));
		Assert.True(Sfx("ProgressBar0").Visible);
		var done = Answer(DialogResult.OK);
		// The export has up to 60 s to finish, which the hidden progress bar shows.
		Assert.True(TestResources.Until(() => !Sfx("ProgressBar0").Visible, 60));
		Assert.StartsWith(ApplicationDefinition.StringTable["IDS_EXPORT_COMPLETE_TITLE"], done());
		Click("cmdNext");
		// Keeping the sound clears both the replacement file and the removal.
		Assert.Equal(Tuple.Create((string)null, false), Tuple.Create(ed.ReplacementAudioFile, ed.ExcludeAudio));
		// The file must be over 10000 bytes, as 2 s of sound should be.
		Assert.True(File.Exists(exported) && new FileInfo(exported).Length > 10000);
	}

	static string Probe(string file) =>
		System.Text.Encoding.ASCII.GetString(TestResources.Run("ffprobe", "-v error -show_entries format=format_name,duration -of csv=p=0 " + file)).Trim();

	[Fact]
	public void PublishExportsWithProgressOpensTheFileAndSavesACustomStyle()
	{
		var oldMru = Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder; // the exports are recorded in a list of their own
		// Exports are added to recent videos, so a list of its own keeps that from changing the
		// list in use.
		Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder = new Solvavio.VideoFinder.MRUVideoFinder(Path.Combine(Dir, "export-mru.xml"));
		OpenExpert();
		Click("btnStep4");
		Assert.Equal(5, m_wizard.CurrentPage);
		Control page = Page(5);
		Click("btnUpload");
		((Radio)In(page, "rdoExportOnly")).Checked = true;
		// The path lies below a file, so the export can only fail at the end. Start must still
		// come back.
		ChooseFiles(Path.Combine(Clip, "x.avi")); // a name under a file: writing it fails at the end
		TestResources.Click(In(page, "cmdStart"));
		Assert.True(TestResources.Until(() => In(page, "cmdStart").Visible, 60), "Start is back after a failed export");
		// Both AVI and WMV are exported. ffprobe names the container of a WMV file "asf".
		foreach (var ext in new[] { "avi", "wmv" })
		{
			string output = Path.Combine(Dir, "out." + ext);
			File.Delete(output);
			var offered = ChooseFiles(output);
			TestResources.Click(In(page, "cmdStart"));
			// The file types offered come from the save dialog's combo boxes.
			Assert.Contains("AVI video (*.avi)", offered);
			Assert.DoesNotContain("Matroska video (*.mkv)", offered); // the trial's restricted list
			Assert.True(In(page, "progressStatus").Visible);
			// Yes is the answer to opening the finished file, as the existing comment says.
			var complete = Answer(DialogResult.Yes); // Yes: open the file (Process.Start; Mono may not open it)
			Assert.True(TestResources.Until(() => In(page, "cmdStart").Visible, 60));
			Assert.StartsWith(ApplicationDefinition.StringTable["IDS_EXPORT_COMPLETE_TITLE"], complete());
			// The progress bar must have reached 100.
			Assert.Equal(100, ((ProgressBar)In(page, "progressStatus")).Value);
			Assert.Contains(ext == "avi" ? "avi" : "asf", Probe(output));
		}
		Click("cmdNext");

		// The process id makes the style name unique to this run.
		string name = "Mine " + Process.GetCurrentProcess().Id;
		Click("btnPreview");
		// The new style's name is typed into the custom styles box before Save.
		In(page, "cmbCustomStyles").Text = name;
		var saved = Answer(DialogResult.OK);
		TestResources.Click(In(page, "btnSave"));
		Assert.StartsWith("Style saved", saved());

		// Saved again under that name with a web address: "Replace?" OK replaces the saved style.
		Click("btnStep3");
		Click("btnBranding");
		Sfx("txtURL").Text = "www.example.com";
		TestResources.Click(Sfx("btnApply"));
		Click("cmdNext");
		Click("btnStep4");
		Click("btnPreview");
		In(page, "cmbCustomStyles").Text = name;
		// Two boxes are answered: the question whether to replace the style, then the save
		// message.
		saved = Answer(DialogResult.OK, 2);
		TestResources.Click(In(page, "btnSave"));
		Assert.StartsWith("Replace style", saved());
		// The saved style now holds the web address given in branding.
		Assert.Equal("www.example.com", m_wizard.StyleManager.GetTextPropertiesFromFriendlyName(name).URL);
		m_wizard.Close();
		OpenClip();
		// A new start lists the saved style among the Mode page's styles.
		Assert.Contains(name, Find<ComboBox>("cmbStyle").Items.Cast<string>());
		Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder = oldMru;
	}

	/// <summary>Export and upload to the site stand-in (VIDEO_SITE_DIR), recorded in the recent videos
	/// (a list of its own here) with its address; an existing file uploaded; one cancelled from inside Notify.</summary>
	[Fact]
	public void PublishUploadsToTheSiteRecordsItsAddressAndCancelsMidUpload()
	{
		// The old site setting is kept so that the finally block can restore it.
		string site = Path.Combine(Dir, "site"), big = Path.Combine(Dir, "big.avi"), output = Path.Combine(Dir, "up.avi"), oldSite = Environment.GetEnvironmentVariable("VIDEO_SITE_DIR");
		var oldMru = Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder;
		var mru = Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder = new Solvavio.VideoFinder.MRUVideoFinder(site + "-mru.xml");
		if (Directory.Exists(site)) Directory.Delete(site, true);
		File.Delete(site + "-mru.xml"); File.Delete(output);
		// 8 << 20 is 8,388,608 zero bytes, enough for the upload to last while the cancel is
		// clicked.
		File.WriteAllBytes(big, new byte[8 << 20]);
		Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", site);
		var boxes = new List<string>(); var answered = new HashSet<Form>();
		bool cancel = false;
		// These timers are created directly and disposed in the finally block, not by Dispose.
		Timer answer = new Timer { Interval = 50 }, stop = new Timer { Interval = 1 };
		try
		{
			OpenExpert();
			Click("btnStep4");
			Control page = Page(5);
			var bar = (ProgressBar)In(page, "progressStatus");
			Click("btnUpload");
			// The stop timer starts only when the upload form is accepted with cancel set, and it
			// clicks Cancel once the bar is below its maximum.
			stop.Tick += (s, e) =>
			{
				if (bar.Value >= bar.Maximum) return; // not yet uploading
				stop.Stop();
				TestResources.Click(In(page, "cmdCancel")); // re-entrant, from Notify's DoEvents
			};
			answer.Tick += (s, e) =>
			{
				// Each modal form is answered only once, tracked in the answered set.
				var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible && !answered.Contains(x));
				if (f is StyledMessageBox)
				{
					answered.Add(f);
					boxes.Add(string.Join("\n", (string[])typeof(StyledMessageBox).GetField("m_lines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)));
					// Only the question whether to stop is answered OK. Every other box is
					// answered No.
					f.DialogResult = boxes.Last().Contains("Do you want to stop") ? DialogResult.OK : DialogResult.No;
				}
				else if (f != null && f.Text == "Video site - upload")
				{
					answered.Add(f);
					var t = f.Controls.OfType<TextBox>().ToArray(); // title, description, user, password
					t[0].Text = "My trip"; t[2].Text = "me"; t[3].Text = "secret";
					// The stop timer starts only when cancel is set, so the first two uploads run
					// to the end.
					if (cancel) stop.Start();
					f.DialogResult = DialogResult.OK;
				}
			};
			answer.Start();
			// Export and upload is the option already chosen when the panel opens.
			Assert.True(((Radio)In(page, "rdoExportAndUpload")).Checked);
			ChooseFiles(output);
			TestResources.Click(In(page, "cmdStart"));
			// After export and upload, two boxes have appeared, the second being the upload
			// message.
			Assert.True(TestResources.Until(() => In(page, "cmdStart").Visible && boxes.Count == 2, 60));
			Assert.Contains("has been uploaded", boxes[1]);
			// The site holds exactly one video, with the -1 argument passed to GetFeaturedVideos.
			var stored = new VideoSite.Site(site).GetFeaturedVideos(-1).Single();
			// The uploaded file matches the export byte for byte, read through the local path of
			// its address.
			Assert.Equal(File.ReadAllBytes(output), File.ReadAllBytes(new Uri(stored.Address).LocalPath));
			var recent = (Solvavio.VideoFinder.MRUVideo)mru.GetVideosForUser("", -1).Single();
			// The recent entry records the file's path, the typed title and the site address.
			Assert.Equal(new[] { output, "My trip", stored.Address }, new[] { recent.Path, recent.Title, recent.URL });

			((Radio)In(page, "rbUploadFile")).Checked = true;
			ChooseFiles(Clip);
			TestResources.Click(In(page, "cmdStart"));
			Assert.True(TestResources.Until(() => boxes.Count == 3, 30));
			// Uploading the existing clip adds a third box and a second AVI file to the site.
			Assert.Equal(2, Directory.GetFiles(site, "*.avi").Length);

			cancel = true;
			ChooseFiles(big);
			TestResources.Click(In(page, "cmdStart"));
			// The stop question and the cancelled message are boxes 4 and 5.
			Assert.True(TestResources.Until(() => boxes.Count == 5 && In(page, "cmdStart").Visible, 30));
			Assert.Equal(new[] { "Do you want to stop the upload?", "The upload was cancelled." }, boxes.Skip(3));
			// The cancelled upload leaves no new file on the site and no new recent entry.
			Assert.Equal(2, Directory.GetFiles(site).Count(f => f.EndsWith(".avi")));
			Assert.Single(mru.GetVideosForUser("", -1));

			// After the uploads, Stop during an export stops the export.
			((Radio)In(page, "rdoExportOnly")).Checked = true;
			ChooseFiles(Path.Combine(Dir, "later.avi"));
			TestResources.Click(In(page, "cmdStart"));
			// Cancel is clicked right after Start, while the export is running.
			TestResources.Click(In(page, "cmdCancel"));
			Assert.True(TestResources.Until(() => In(page, "cmdStart").Visible, 30));
			// Only the export stop question appears, and the status reads Cancelled.
			Assert.Equal(new[] { "Do you want to stop the export?" }, boxes.Skip(5));
			Assert.Equal("Cancelled", In(page, "lblStatus").Text);
		}
		finally
		{
			// The big file is deleted and the environment restored whether or not the test passed.
			answer.Dispose(); stop.Dispose(); File.Delete(big);
			Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", oldSite);
			Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder = oldMru;
		}
	}

	/// <summary>Each page's text as the page hands it to OnScreenHelpManager.NotifyInfoText(page, "PAGE")
	/// (under Mono InfoPanel.SetText fails on its engine-less WebBrowser, so the text is read from the
	/// manager's table), the tooltips, and the help file and page topic F1 hands to Help.ShowHelp.</summary>
	[Fact]
	public void HelpHasEachPagesTextTooltipsAndF1()
	{
		// The manager's private static table maps each page type's name to its texts.
		var table = (IDictionary)typeof(OnScreenHelpManager).GetField("sm_lookup_table", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		OpenExpert();
		// Each step's page must have a PAGE text longer than 20 characters once trimmed.
		foreach (var step in new[] { "btnStep1", "btnStep2", "btnStep3", "btnStep4" })
		{
			Click(step);
			string id = Page(m_wizard.CurrentPage).GetType().Name;
			// The page's type name is the key in the table, and it is also the message shown on
			// failure.
			Assert.True(((IDictionary)table[id])["PAGE"].ToString().Trim().Length > 20, id);
		}
		// Tooltips are looked up by page type name and control name.
		Assert.Equal("A few steps, with a ready-made style.", OnScreenHelpManager.LookupTooltip("wizPage2_Mode", "rbEasy"));
		Assert.NotEmpty(OnScreenHelpManager.LookupTooltip("wizPage1_Intro", "picInfo"));
		// F1 has the page's builder hand the help file and the page's topic to Help.ShowHelp, which
		// under Mono shows nothing: the two are read where the builder takes them from.
		var help = global::ApplicationConfiguration.ApplicationDefinition.UserInterface.HelpManager;
		// The page's builder is read from the private field of ControlBase.
		var builder = typeof(ControlBase).GetField("m_builder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Page(m_wizard.CurrentPage));
		string named = (string)typeof(UIControls.HelpSystem.HelpFileIntegration).GetField("sm_help_path", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		// Help is active, the help file has the name stored in sm_help_path, and the builder's
		// topic for the publish page is publish.htm.
		Assert.Equal(Tuple.Create(true, Path.GetFileName(named), "publish.htm"), Tuple.Create(help.HelpActive, help.HelpFile,
			(string)typeof(Valtania.ResourceManager.ControlBuilder).GetField("m_help_page", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(builder)));
	}
}
