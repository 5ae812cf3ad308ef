/*
 * Drives the editor control under Mono WinForms from import to export. The constructor makes, once
 * per process, a three-second ffmpeg clip whose bottom-left patch turns red, green, then blue.
 * Each test opens a clip in a shown form and edits it. It then checks what the control paints
 * (Shown) or what an export holds, read back with ffmpeg and ffprobe (FrameAt, Probe, Crossings).
 * Colours are judged by loose thresholds on sampled pixels and by counts of changed or bright
 * pixels in regions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanleNo;
using Xunit;
using Ed = LanleNo.NewSolvavioEditControl;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other. These tests pump
/// WinForms messages, and Export swaps the thread's SynchronizationContext.
/// </summary>
[CollectionDefinition("Editor", DisableParallelization = true)]
public class EditorCollection { }

/// <summary>The editor (001) on an ffmpeg clip: testsrc 160x120, 25 fps, 3 s, a 440 Hz tone and a
/// patch at the bottom left that is red, green, then blue, a second each.</summary>
[Collection("Editor")]
public class EditorTests : IDisposable
{
	/// <summary>
	/// A per-process folder under the temp path, so two runs at once do not overwrite each other's
	/// clip or exports.
	/// </summary>
	static readonly string Dir = Path.Combine(Path.GetTempPath(), "editortests-" + Process.GetCurrentProcess().Id);
	/// <summary>
	/// Path of the generated clip, set by the first test instance. xUnit builds a new instance for
	/// each test, so this static null check keeps the encode to once per process.
	/// </summary>
	static string sm_clip;
	/// <summary>
	/// Invariant culture for numbers passed to and read from ffmpeg and ffprobe, so a time is
	/// written as 0.5 whatever the current culture.
	/// </summary>
	static readonly IFormatProvider Inv = System.Globalization.CultureInfo.InvariantCulture;
	/// <summary>
	/// The current test's form, disposed in Dispose. Open replaces it without disposing the old
	/// one, which is why the restore test disposes it before a second Open.
	/// </summary>
	Form m_form;

	public EditorTests()
	{
		TestResources.Ensure();
		Directory.CreateDirectory(Dir);
		if (sm_clip == null)
		{
			string clip = Path.Combine(Dir, "clip.avi");
			// Three fills of the 40x40 square at x 0, y 80, each enabled for one second. k=0 is
			// red over 0 to 0.999 s, k=1 lime over 1 to 1.999 s, and k=2 blue over 2 to 2.999 s.
			// Pixel 20,100 therefore tells which second a frame comes from.
			string boxes = string.Join(",", new[] { "red", "lime", "blue" }.Select((c, k) => "drawbox=x=0:y=80:w=40:h=40:t=fill:color=" + c + ":enable='between(t," + k + "," + (k + 0.999) + ")'"));
			// MPEG-4 video at -q:v 2 with 16-bit PCM audio in an AVI. Both lavfi sources last 3 s,
			// which gives 75 frames at 25 fps.
			FFmpeg("-f lavfi -i testsrc=size=160x120:rate=25:duration=3 -f lavfi -i sine=frequency=440:duration=3 -vf \"" + boxes + "\" -c:v mpeg4 -q:v 2 -c:a pcm_s16le -shortest " + clip);
			sm_clip = clip;
		}
	}

	public void Dispose() { if (m_form != null) m_form.Dispose(); }

	/// <summary>
	/// Every ffmpeg run overwrites its output (-y), so export names can be reused, and prints only
	/// errors.
	/// </summary>
	static void FFmpeg(string args) => TestResources.Succeed("ffmpeg", "-v error -y " + args);

	/// <summary>
	/// csv=p=0 prints bare values, one per line. Joining the lines with commas makes a two-stream
	/// file read as 'video,audio'.
	/// </summary>
	static string Probe(string what, string file) => TestResources.Succeed("ffprobe", "-v error -show_entries " + what + " -of csv=p=0 " + file).Replace("\n", ",");
	static double Duration(string file) => double.Parse(Probe("format=duration", file), Inv);
	static string Streams(string file) => Probe("stream=codec_type", file);

	/// <summary>
	/// Seeks with -ss before -i and writes one frame to a uniquely named PNG. A Bitmap copy is
	/// returned so that the using can release the file that Image.FromFile holds.
	/// </summary>
	static Bitmap FrameAt(string file, double t)
	{
		string png = Path.Combine(Dir, Guid.NewGuid() + ".png");
		FFmpeg("-ss " + t.ToString(Inv) + " -i " + file + " -frames:v 1 " + png);
		using (var img = Image.FromFile(png))
			return new Bitmap(img);
	}

	/// <summary>
	/// Loose colour tests: the decoded patch is not pure 255/0/0, so a channel above 150 with the
	/// other two below 100 counts.
	/// </summary>
	static bool Red(Color c) => c.R > 150 && c.G < 100 && c.B < 100;
	static bool Blue(Color c) => c.B > 150 && c.R < 100 && c.G < 100;
	static bool Black(Color c) => c.R < 40 && c.G < 40 && c.B < 40;
	/// <summary>
	/// Channel sum from 0 to 765; Whites counts pixels above 600 as white text.
	/// </summary>
	static int Bright(Color c) => c.R + c.G + c.B;

	// a shown form with a playable editor, the file (if any) opened while the editor is hidden, as the wizard does
	SolvavioPlayableEditor Open(string file)
	{
		m_form = new Form { ClientSize = new Size(400, 380) };
		var player = new SolvavioPlayableEditor { Dock = DockStyle.Fill, Visible = false };
		m_form.Controls.Add(player);
		m_form.Show();
		Application.DoEvents();
		int frames = 0;
		// Hooked before the import, so the first decoded frame is not missed.
		player.editCtrl.OnFrameChanged += t => frames++;
		if (file != null)
			Assert.Equal(Ed.FileLoadResult.Success, player.editCtrl.ImportFile(file, true));
		player.Visible = true;
		// Waits with a limit of 10 for the first frame. With no file, as in the restore and
		// slideshow tests, nothing is awaited.
		Assert.True(file == null || TestResources.Until(() => frames > 0, 10), "no first frame");
		return player;
	}

	// the editor's picture as it paints it
	static Bitmap Shown(Ed ctrl)
	{
		// DoEvents first, so pending paints land. DrawToBitmap grabs the whole control;
		// DrawRectangle, the area the picture fills, is then scaled to TargetSize. Coordinates
		// therefore match the picture's own pixels, as in a frame read from a file.
		Application.DoEvents();
		var bmp = new Bitmap(ctrl.Width, ctrl.Height);
		ctrl.DrawToBitmap(bmp, new Rectangle(Point.Empty, ctrl.Size));
		var pic = new Bitmap(ctrl.TargetSize.Width, ctrl.TargetSize.Height);
		using (var g = Graphics.FromImage(pic))
			g.DrawImage(bmp, new Rectangle(Point.Empty, pic.Size), ctrl.DrawRectangle, GraphicsUnit.Pixel);
		return pic;
	}

	// exports through a BackgroundWorker as the wizard does; returns the result
	static object Export(Ed ctrl, string file)
	{
		var bw = new BackgroundWorker { WorkerReportsProgress = true };
		object result = null;
		bool done = false;
		// An error wins over a result. For a successful export, Exported requires the result to be
		// null.
		bw.RunWorkerCompleted += (s, e) => { result = e.Error ?? e.Result; done = true; };
		// completion on the pool: Mono's WinForms context may post to another test's thread
		var sc = SynchronizationContext.Current;
		SynchronizationContext.SetSynchronizationContext(null);
		ctrl.ExportToFile(file, bw);
		// The context is put back at once, so the rest of the test runs with the WinForms one.
		SynchronizationContext.SetSynchronizationContext(sc);
		// Waits with a limit of 120 for the completed event, the only place done is set.
		Assert.True(TestResources.Until(() => done, 120), "export did not finish");
		return result;
	}

	static string Exported(Ed ctrl, string name)
	{
		string file = Path.Combine(Dir, name);
		object r = Export(ctrl, file);
		// null means success. On failure, the message shows the ExportErrorReport's exception, or
		// the other result itself.
		Assert.True(r == null, name + ": " + ((r as Ed.ExportErrorReport)?.Exception ?? r));
		return file;
	}

	/// <summary>
	/// Searches child controls at any depth by Name and takes the first; it throws if there is
	/// none.
	/// </summary>
	static Control Child(Control parent, string name) => parent.Controls.Find(name, true)[0];

	[Fact]
	public void ImportedClipShowsPlaysAndSeeks()
	{
		var player = Open(sm_clip);
		Ed ctrl = player.editCtrl;
		Assert.True(Red(Shown(ctrl).GetPixel(20, 100)), "first frame");

		Control play = Child(player, "cmdPlayPause");
		TestResources.Click(play);
		Assert.True(ctrl.IsPlaying);
		// Playback is judged by CurrentTime moving past 1.2 s.
		Assert.True(TestResources.Until(() => ctrl.CurrentTime > 1.2, 10), "playback");
		TestResources.Click(play);
		Assert.False(ctrl.IsPlaying);

		// The seek is pumped for half a second before t is read. Each frame step must then land
		// within 5 ms of one SecondsPerFrame away, which is 0.04 s at 25 fps.
		ctrl.CurrentTime = 0.4;
		TestResources.Pump(500);
		double t = ctrl.CurrentTime;
		TestResources.Click(Child(player, "cmdFrameForward"));
		Assert.True(TestResources.Until(() => Math.Abs(ctrl.CurrentTime - (t + ctrl.SecondsPerFrame)) < 0.005, 2), "frame forward: " + ctrl.CurrentTime);
		TestResources.Click(Child(player, "cmdFrameBack"));
		Assert.True(TestResources.Until(() => Math.Abs(ctrl.CurrentTime - t) < 0.005, 2), "frame back: " + ctrl.CurrentTime);

		TestResources.Click(Child(player, "cmdFastForward"));
		Assert.True(TestResources.Until(() => ctrl.CurrentTime > 1.5, 10), "fast forward");
		// Fast forward plays at three times normal speed.
		Assert.Equal(3.0, ctrl.PlaySpeed);
		TestResources.Click(Child(player, "cmdFastBack"));
		double from = ctrl.CurrentTime;
		Assert.True(TestResources.Until(() => ctrl.CurrentTime < from - 0.5, 10), "fast back");
		ctrl.Pause();
		TestResources.Pump(500);

		// The handler for the start and end operations is private, so it is called by reflection
		// with the operation it would receive.
		const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
		MethodInfo op = typeof(SolvavioPlayableEditor).GetMethod("playbackCtrl_PlaybackOperationEvent", Own);
		op.Invoke(player, new object[] { PlaybackOperationType.End });
		// End must put CurrentTime at the timeline's total duration, within 0.05 s.
		Assert.True(TestResources.Until(() => Math.Abs(ctrl.Timeline.TotalDuration - ctrl.CurrentTime) < 0.05, 2), "end: " + ctrl.CurrentTime);
		op.Invoke(player, new object[] { PlaybackOperationType.Start });
		Assert.True(TestResources.Until(() => Math.Abs(ctrl.CurrentTime) < 0.005, 2), "start: " + ctrl.CurrentTime);

		// a click at 80% of the timeline view seeks to 80% of the clip
		var view = new SolvavioTimelineView { Size = new Size(200, 20) };
		m_form.Controls.Add(view);
		view.EditControl = ctrl;
		// 160 of 200 pixels is 0.8, and 0.8 × 3.0 s = 2.4 s, checked to one decimal. 2.4 s lies in
		// the blue second, which the next check waits to see painted.
		typeof(SolvavioTimelineView).GetMethod("OnMouseDown", Own).Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 160, 10, 0) });
		Assert.Equal(2.4, ctrl.CurrentTime, 1);
		Assert.True(TestResources.Until(() => Blue(Shown(ctrl).GetPixel(20, 100)), 5), "frame after the timeline click");
	}

	[Fact]
	public void PlayGoesOnAfterACut()
	{
		var player = Open(sm_clip);
		Ed ctrl = player.editCtrl;
		// Cuts 1 to 2 s, the green second. Playing from 0.5 s must cross the cut and paint blue.
		Assert.True(ctrl.Timeline.CutRange(1.0, 2.0));
		Assert.Equal(1.0, ctrl.Timeline.ConvertTime(1.5, TimeConversion.RealToVirtual), 3); // a time inside the cut is at the cut
		ctrl.CurrentTime = 0.5;
		TestResources.Pump(500);
		TestResources.Click(Child(player, "cmdPlayPause"));
		Assert.True(TestResources.Until(() => Blue(Shown(ctrl).GetPixel(20, 100)), 5), "no frame after the cut: " + ctrl.CurrentTime);
		// Play must keep running until CurrentTime passes 1.5, not halt at the cut.
		Assert.True(TestResources.Until(() => ctrl.CurrentTime > 1.5, 5), "stopped after the cut: " + ctrl.CurrentTime);
	}

	[Fact]
	public void PlayStopsOnTheLastFrameOrGoesOnIntoTheCreditsUntilTheirEnd()
	{
		var player = Open(sm_clip);
		Ed ctrl = player.editCtrl;
		var play = (UIControls.StyledControls.PlaybackButton)Child(player, "cmdPlayPause");
		ctrl.CurrentTime = 2.0;
		TestResources.Pump(500);
		TestResources.Click(play);
		// From 2.0 s one second is left. Play must stop by itself on the blue last frame, with the
		// button back in BUTTON_TYPE_PAUSED, the state the message calls Play.
		Assert.True(TestResources.Until(() => !ctrl.IsPlaying, 5), "still playing at the end: " + ctrl.CurrentTime);
		Assert.True(Blue(Shown(ctrl).GetPixel(20, 100)), "last frame");
		Assert.True(TestResources.Until(() => play.Mode == UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_PAUSED, 2), "the button is not Play");
		// a seek once play has reached the end holds the frame asked for, and Play plays on from there
		ctrl.Pause(); // as the slider seeks
		ctrl.CurrentTime = 1.2;
		TestResources.Pump(1000);
		// A seek made after play has reached the end must hold at 1.2, to two decimals, rather
		// than return to the end.
		Assert.Equal(1.2, ctrl.CurrentTime, 2);
		TestResources.Click(play);
		Assert.True(TestResources.Until(() => !ctrl.IsPlaying && ctrl.CurrentTime > 2.9 && play.Mode == UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_PAUSED, 5), "not played on to the end: " + ctrl.CurrentTime);
		// Stopped at the end, a single press must start play again, and from the start, so red
		// reappears.
		TestResources.Click(play);
		Assert.True(ctrl.IsPlaying, "one press does not play");
		Assert.True(TestResources.Until(() => Red(Shown(ctrl).GetPixel(20, 100)), 5), "not played again from the start");
		ctrl.Pause();

		double end = ctrl.Timeline.TotalDuration;
		// Credits starting at the end and lasting one second lengthen the timeline. Play from the
		// last video frame must pass into them and stop at end + 1.
		Assert.True(ctrl.AddOverlay(Text("END", end, end + 1, Ed.OverlaySubType.Credits, Ed.Vertical.Center, Color.Transparent), true));
		ctrl.CurrentTime = end - ctrl.SecondsPerFrame; // from the last video frame
		TestResources.Pump(500);
		TestResources.Click(play);
		Assert.True(TestResources.Until(() => ctrl.CurrentTime > end + 0.3, 5), "not into the credits: " + ctrl.CurrentTime);
		Assert.True(TestResources.Until(() => !ctrl.IsPlaying, 5), "still playing after the credits");
		Assert.Equal(end + 1, ctrl.CurrentTime, 1);
	}

	[Fact]
	public void CutRangeThenExportKeepsTheRest()
	{
		// A private copy, since the first export is aimed at the file that is open.
		string own = Path.Combine(Dir, "own.avi");
		File.Copy(sm_clip, own, true);
		Ed ctrl = Open(own).editCtrl;
		Assert.True(ctrl.Timeline.CutRange(1.0, 2.0));
		Assert.NotNull(Export(ctrl, own)); // not over the clip that is open, which stays whole
		// Comparing lengths with the shared clip shows own.avi was left unwritten.
		Assert.Equal(new FileInfo(sm_clip).Length, new FileInfo(own).Length);
		string file = Exported(ctrl, "cut.mkv");
		// Decoded frames are counted: 3 s minus the 1 s cut, at 25 fps, is 50.
		Assert.Equal("50", Probe("stream=nb_read_frames -count_frames -select_streams v", file)); // 2 s
		Assert.Equal("video,audio", Streams(file));
		Assert.Equal(2.0, Duration(file), 0.08); // the kept part, within two frames
		// the second second is gone: red, then blue
		Assert.True(Red(FrameAt(file, 0.5).GetPixel(20, 100)));
		Assert.True(Blue(FrameAt(file, 1.5).GetPixel(20, 100)));
	}

	/// <summary>
	/// Builds a text overlay, centred horizontally at v, that keeps the same place and a scale of 1
	/// from start to end. The text is white in bold DejaVu Sans on the given background.
	/// </summary>
	static Ed.Overlay Text(string text, double start, double end, Ed.OverlaySubType type, Ed.Vertical v, Color back)
	{
		var apps = new List<Ed.Appearance> { new Ed.Appearance(
			new Ed.AppearanceState(Ed.Horizontal.Center, v, start, 1f, 1f), new Ed.AppearanceState(Ed.Horizontal.Center, v, end, 1f, 1f), 0, false) };
		var tp = new Ed.TextProperties(text, new Font("DejaVu Sans", 1f, FontStyle.Bold), Color.White, back, false);
		return new Ed.Overlay(-1, SizeF.Empty, Ed.Horizontal.Center, v, Ed.OverlayType.Text, tp, null, apps, false, null, type);
	}

	static Bitmap Solid(Color c, int w, int h) { var b = new Bitmap(w, h); using (var g = Graphics.FromImage(b)) g.Clear(c); return b; }

	/// <summary>
	/// Counts the points of r for which hit holds, with x from Left to Right−1 and y from Top to
	/// Bottom−1. BlockSpread also uses it just to visit cells.
	/// </summary>
	static int Count(Rectangle r, Func<int, int, bool> hit)
	{
		int n = 0;
		for (int x = r.Left; x < r.Right; x++)
			for (int y = r.Top; y < r.Bottom; y++)
				if (hit(x, y)) n++;
		return n;
	}

	// pixels of a region that differ from the reference's by more than 60 (channel sum)
	static int Changed(Bitmap a, Bitmap b, Rectangle r)
	{
		// Sums the absolute channel differences; only a sum above 60 counts as changed, so slight
		// colour shifts are ignored.
		return Count(r, (x, y) => { Color p = a.GetPixel(x, y), q = b.GetPixel(x, y); return Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B) > 60; });
	}

	static int Whites(Bitmap a, Rectangle r) => Count(r, (x, y) => Bright(a.GetPixel(x, y)) > 600);

	[Fact]
	public void TitlesCaptionsCreditsLogoAndLinkAreDrawnAtTheirTimes()
	{
		Ed ctrl = Open(sm_clip).editCtrl;
		Assert.True(ctrl.AddOverlay(Text("TITLE", 0, 1, Ed.OverlaySubType.Title, Ed.Vertical.Center, Color.Transparent), true));
		Ed.Overlay first = Text("CAPTION", 2, 3, Ed.OverlaySubType.Caption, Ed.Vertical.Top, Color.Black);
		Assert.True(ctrl.AddOverlay(first, true));
		// a caption over another caption's time is refused (the wizard's clash message); the caption itself may change
		Assert.False(ctrl.AddOverlay(Text("CLASH", 2.9, 3.5, Ed.OverlaySubType.Caption, Ed.Vertical.Bottom, Color.Black), true));
		Assert.True(ctrl.AddOverlay(first, true));
		double end = ctrl.Timeline.TotalDuration;
		Assert.True(ctrl.AddOverlay(Text("END", end, end + 1, Ed.OverlaySubType.Credits, Ed.Vertical.Center, Color.Transparent), true));
		// 5 s is the title's second, the 3 s clip and the credits' second, so a title and credits
		// each add their length to the timeline.
		Assert.Equal(5.0, ctrl.Timeline.TotalDuration, 1);
		ctrl.StartTransition = new Ed.TransitionProperties { type = Ed.TransitionType.Freeze };
		ctrl.EndTransition = new Ed.TransitionProperties { type = Ed.TransitionType.Dissolve, Duration = 1.0 };
		ctrl.Logo = TubeWizHelpers.GetLogoOverlay(ctrl, Solid(Color.Magenta, 40, 40), Ed.Horizontal.Left, Ed.Vertical.Top);
		ctrl.Url = TubeWizHelpers.GetURLOverlay(ctrl, "www.example.com", Color.Yellow);
		string file = Exported(ctrl, "overlays.mkv");
		// Precision 0 compares whole seconds only.
		Assert.Equal(5.0, Duration(file), 0);

		// title over the video's frozen first frame (Freeze)
		var mid = new Rectangle(40, 45, 80, 30);
		Bitmap title = FrameAt(file, 0.5);
		Assert.True(Red(title.GetPixel(20, 100)), "frozen first frame under the title");
		Assert.True(Whites(title, mid) > 20, "title text");
		// At 1.5 s, past the title, the white in the middle must fall below half.
		Assert.True(Whites(FrameAt(file, 1.5), mid) < Whites(title, mid) / 2, "title gone");
		// caption at 2 to 3 s at the top, not before
		Bitmap caption = FrameAt(file, 2.5), before = FrameAt(file, 1.5);
		Assert.True(Whites(caption, new Rectangle(20, 2, 120, 20)) > 10, "caption");
		var top = new Rectangle(20, 6, 120, 10);
		// Export 2.5 s matches source 1.5 s, because the title adds a second before the clip. The
		// caption's band must differ from the source by at least 50 more pixels than the same band
		// does before the caption.
		Assert.True(Changed(caption, FrameAt(sm_clip, 1.5), top) > Changed(before, FrameAt(sm_clip, 0.5), top) + 50, "caption only at its time");
		// fading down before the credits (Dissolve over 1 s): 0.2 s before the end it is dark
		Assert.True(Bright(FrameAt(file, 3.8).GetPixel(20, 100)) < Bright(FrameAt(sm_clip, 2.8).GetPixel(20, 100)) / 2, "fade down");
		// credits over black
		Bitmap credits = FrameAt(file, 4.5);
		Assert.True(Black(credits.GetPixel(20, 100)), "credits background");
		Assert.True(Whites(credits, mid) > 10, "credits text");
		// logo (top left), link (bottom centre) and, with no licence manager, the trial logo (top right)
		foreach (Bitmap f in new[] { title, caption, credits })
			Assert.True(f.GetPixel(15, 15).R > 180 && f.GetPixel(15, 15).B > 180 && f.GetPixel(15, 15).G < 90, "logo");
		Bitmap src = FrameAt(sm_clip, 0.5);
		Assert.True(Changed(before, src, new Rectangle(40, 100, 80, 18)) > 5, "link");
		// before (export 1.5 s) and src (source 0.5 s) show the same moment with no title or
		// caption drawn. Differences in the bottom band and the top-right corner can therefore
		// come only from the link and the trial logo.
		Assert.True(Changed(before, src, new Rectangle(84, 0, 68, 18)) > 100, "trial logo");
	}

	[Fact]
	public void FaceBlurRegionIsPixelatedInThePreviewNotInATrialExportAndTheCutTitleIsOverBlack()
	{
		Ed ctrl = Open(sm_clip).editCtrl;
		// A 0.6 s title with a Cut start transition, so the video in the export starts at 0.6 s.
		Assert.True(ctrl.AddOverlay(Text("CUT", 0, 0.6, Ed.OverlaySubType.Title, Ed.Vertical.Center, Color.Transparent), true));
		ctrl.StartTransition = new Ed.TransitionProperties { type = Ed.TransitionType.Cut };
		// a region keyed at 50,30 at the start of the video and at 90,30 at its end, moved between
		var details = new List<Ed.ObfuscationDetails>();
		// 76 entries 0.04 s apart from 0.6 s, one for each frame, rounded to three decimals. x
		// moves 40 pixels in integer steps, so k=73 gives 50 + 2920/75 = 88. Only the first and
		// last entries are marked as keys.
		int n = 75;
		for (int k = 0; k <= n; k++)
			details.Add(new Ed.ObfuscationDetails(Math.Round(0.6 + k * 0.04, 3), 1, new Rectangle(50 + 40 * k / n, 30, 40, 40), k == 0 || k == n, true, Ed.ObfuscationType.Rectangle, -1));
		ctrl.Obfuscations = details;
		// Region 1 is in effect from 0.6 to 3.6 s, the video's span after the title.
		ctrl.ObfuscationBounds = new SortedList<long, Ed.ObfuscationEffectiveBounds> { { 1, new Ed.ObfuscationEffectiveBounds(0.6, 3.6, 0.6, 3.6) } };
		ctrl.IsBlurVisible = true; // as once a region is drawn
		var shown = new Dictionary<int, Bitmap>();
		foreach (int k in new[] { 0, 73 })
		{
			// Seeks 0.01 s past the frame time, then waits until the control settles on the frame
			// start, 0.6 + k·0.04, within 5 ms.
			ctrl.CurrentTime = 0.61 + k * 0.04;
			Assert.True(TestResources.Until(() => Math.Abs(ctrl.CurrentTime - 0.6 - k * 0.04) < 0.005, 5), "seek to frame " + k);
			TestResources.Pump(300);
			shown[k] = Shown(ctrl);
		}
		string file = Exported(ctrl, "blur.mkv");

		Assert.True(Black(FrameAt(file, 0.25).GetPixel(20, 100)), "cut: title over black");
		Assert.True(Red(FrameAt(file, 0.62).GetPixel(20, 100)), "cut: the video at once");
		foreach (int k in new[] { 0, 73 })
		{
			int x = 50 + 40 * k / n;
			var region = new Rectangle(x + 2, 32, 36, 36);
			// The source frame for k is at k·0.04 + 0.01, 0.6 s earlier than in the export.
			Bitmap s = FrameAt(sm_clip, 0.01 + k * 0.04);
			// the preview: other colours than the source's inside, the same across each 4x4 block
			int changed = Changed(shown[k], s, region);
			// The 9×9 blocks of 4 pixels starting at x+1, 31 span 36 pixels and so lie inside the
			// 40x40 region at x, 30.
			double spread = BlockSpread(shown[k], x + 1, 31);
			Assert.True(changed > 150 && spread < 25, "pixelated in the preview at frame " + k + ": " + changed + " changed, spread " + spread);
			// The patch area at 0,80 must stay close to the source, so the pixelation is confined
			// to the region.
			Assert.True(Changed(shown[k], s, new Rectangle(0, 80, 40, 40)) < 40, "outside the region");
			// a trial export keeps the source's picture there
			Assert.True(Changed(FrameAt(file, 0.61 + k * 0.04), s, region) < 40, "not blurred in the trial export at frame " + k);
		}
	}

	[Fact]
	public void FaceBlurPressOnEmptySpaceStartsANewRegionOnlyAndDeletingAnImageRegionKeepsTheOthersImage()
	{
		Ed ctrl = Open(sm_clip).editCtrl;
		ctrl.CurrentControlMode = Ed.ControlMode.DFace;
		// Setting an image for new overlays and then clearing it must leave it null.
		ctrl.ImageForNewImageOverlays = new Bitmap(8, 8);
		ctrl.ImageForNewImageOverlays = null;
		Assert.Null(ctrl.ImageForNewImageOverlays);
		double t = ctrl.CurrentAveragedTime;
		ctrl.ObfuscationImages = new List<Image> { new Bitmap(8, 8), new Bitmap(16, 16) };
		ctrl.Obfuscations = new List<Ed.ObfuscationDetails> {
			new Ed.ObfuscationDetails(t, 1, new Rectangle(10, 10, 30, 30), false, true, Ed.ObfuscationType.Image, 0),
			new Ed.ObfuscationDetails(t, 2, new Rectangle(100, 60, 30, 30), false, true, Ed.ObfuscationType.Image, 1) };
		// Both regions are in effect from the current time to 3 s.
		ctrl.ObfuscationBounds = new SortedList<long, Ed.ObfuscationEffectiveBounds> {
			{ 1, new Ed.ObfuscationEffectiveBounds(t, 3.0, t, 3.0) }, { 2, new Ed.ObfuscationEffectiveBounds(t, 3.0, t, 3.0) } };

		// a press at target 70,100, away from both regions, starts region 3 and leaves 1 and 2 as they were
		Rectangle draw = ctrl.DrawRectangle;
		// Target coordinates 70,100 are scaled into control coordinates through DrawRectangle, the
		// reverse of the mapping Shown uses.
		var at = new MouseEventArgs(MouseButtons.Left, 1, draw.X + 70 * draw.Width / ctrl.TargetSize.Width, draw.Y + 100 * draw.Height / ctrl.TargetSize.Height, 0);
		const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
		// OnMouseDown is protected on Control, so the press is sent to the editor by reflection.
		typeof(Control).GetMethod("OnMouseDown", Own).Invoke(ctrl, new object[] { at });
		Assert.Equal(3L, ctrl.SelectedObfuscation);
		// Each region's id and locked flag are joined as text, so one comparison shows that
		// regions 1 and 2 are both unlocked.
		Assert.Equal(new[] { "1 False", "2 False" }, ctrl.Obfuscations.Where(o => o.id < 3).Select(o => o.id + " " + o.locked));
		typeof(Control).GetMethod("OnMouseUp", Own).Invoke(ctrl, new object[] { at });

		// the region with the first image goes, and the other still shows its own image
		Assert.True(ctrl.DeleteObfuscation(1));
		// Deleting region 1 removes image 0. Only the 16-wide image remains, and region 2's image
		// index moves from 1 to 0.
		Assert.Equal(16, ctrl.ObfuscationImages.Single().Width);
		Assert.Equal(0, ctrl.Obfuscations.Single().associatedImageIndex);
	}

	// average spread of the middle 2x2 pixels of the 4x4 blocks of a 36x36 area
	static double BlockSpread(Bitmap b, int left, int top)
	{
		double total = 0;
		Count(new Rectangle(0, 0, 9, 9), (bx, by) =>
		{
			var v = new List<int>();
			Count(new Rectangle(1, 1, 2, 2), (x, y) => { v.Add(Bright(b.GetPixel(left + bx * 4 + x, top + by * 4 + y))); return true; });
			v.Sort();
			// v holds four brightness sums, so v[3] − v[0] is the brightest minus the darkest in
			// the middle 2x2 of a block. The average over 81 blocks is low when each block is one
			// colour.
			total += v[3] - v[0];
			return true;
		});
		return total / 81;
	}

	[Fact]
	public void RotationAndStretchOnThePreviewAndTheExport()
	{
		Ed ctrl = Open(sm_clip).editCtrl;
		// turned a quarter clockwise the patch is at the top left of a picture 90 wide, letterboxed
		ctrl.OrientationFix = RotateFlipType.Rotate90FlipNone;
		Bitmap shown = Shown(ctrl);
		// Turned 90° clockwise, the 160x120 frame becomes 120 wide by 160 tall. Fitted to 120 high
		// it is 90 wide, centred from x 35 to 125, so x 10 and x 150 fall in the bars. The patch
		// moves from the bottom left to x 35 to 65, y 0 to 30, which holds 50,15.
		Assert.True(Red(shown.GetPixel(50, 15)), "rotated patch");
		Assert.True(Black(shown.GetPixel(10, 60)) && Black(shown.GetPixel(150, 60)), "letterbox");
		Bitmap f = FrameAt(Exported(ctrl, "rotated.mkv"), 0.5);
		Assert.True(Red(f.GetPixel(50, 15)) && Black(f.GetPixel(10, 60)), "rotated export");

		// stretched, the turned picture fills the frame: no bars
		ctrl.StretchToFit = true;
		Assert.False(Black(Shown(ctrl).GetPixel(10, 60)), "stretched preview");
		f = FrameAt(Exported(ctrl, "stretched.mkv"), 0.5);
		Assert.False(Black(f.GetPixel(10, 60)) || Black(f.GetPixel(150, 60)), "stretched export");
		// Stretched to 160 wide, the turned patch covers x 0 to about 53 and y 0 to 30, so 20,2 is
		// red.
		Assert.True(Red(f.GetPixel(20, 2)), "stretched patch");
	}

	// sign changes per second of the sound
	static int Crossings(string file)
	{
		string raw = Path.Combine(Dir, Guid.NewGuid() + ".raw");
		// Takes one second from 0.5 s, as mono 8000 Hz samples in 16-bit little-endian.
		FFmpeg("-i " + file + " -ss 0.5 -t 1 -ac 1 -ar 8000 -f s16le " + raw);
		byte[] b = File.ReadAllBytes(raw);
		int n = 0;
		// Compares each sample's sign with the one before. A tone of f Hz changes sign about 2f
		// times a second: 440 Hz gives about 880, and 1000 Hz about 2000.
		for (int k = 2; k + 1 < b.Length; k += 2)
			if ((BitConverter.ToInt16(b, k) >= 0) != (BitConverter.ToInt16(b, k - 2) >= 0)) n++;
		return n;
	}

	[Fact]
	public void ReplacementAndExcludedAudioAndAudioOnlyExports()
	{
		string tone = Path.Combine(Dir, "tone.wav");
		FFmpeg("-f lavfi -i sine=frequency=1000:duration=3 " + tone);
		Ed ctrl = Open(sm_clip).editCtrl;
		// The clip's own 440 Hz tone.
		Assert.InRange(Crossings(Exported(ctrl, "original.mkv")), 800, 960);
		ctrl.ReplacementAudioFile = tone;
		string replaced = Exported(ctrl, "replaced.mkv");
		Assert.Equal("video,audio", Streams(replaced));
		Assert.InRange(Crossings(replaced), 1900, 2100);
		ctrl.ReplacementAudioFile = null;
		ctrl.ExcludeAudio = true;
		// ExcludeAudio drops the audio stream entirely.
		Assert.Equal("video", Streams(Exported(ctrl, "silent.mkv")));
		ctrl.ExcludeAudio = false;
		// A .wav or .mp3 name exports the sound alone: the full 3 s and still the 440 Hz tone.
		foreach (string name in new[] { "sound.wav", "sound.mp3" })
		{
			string file = Exported(ctrl, name);
			Assert.Equal("audio", Streams(file));
			Assert.Equal(3.0, Duration(file), 0);
			Assert.InRange(Crossings(file), 800, 960);
		}
		// a replacement file that is gone stops the export with its message
		ctrl.ReplacementAudioFile = tone;
		File.Delete(tone);
		var report = (Ed.ExportErrorReport)Export(ctrl, Path.Combine(Dir, "gone.mkv"));
		// The error's message must contain the string table's text for a missing replacement
		// sound.
		Assert.Contains(ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_EXPORT_AUDIO_GONE"], report.Exception.Message);
	}

	[Fact]
	public void AReplacementSoundShorterThanTheVideoLeavesTheRestOfTheVideoWhole()
	{
		string clip = Path.Combine(Dir, "long.avi"), tone = Path.Combine(Dir, "short.wav");
		// A 7 s clip at 25 fps has 175 frames. With a 1 s replacement sound, the video must keep
		// all 175 and last 7 s.
		FFmpeg("-f lavfi -i testsrc=size=160x120:rate=25:duration=7 -f lavfi -i sine=frequency=440:duration=7 -c:v mpeg4 -c:a pcm_s16le " + clip);
		FFmpeg("-f lavfi -i sine=frequency=1000:duration=1 " + tone);
		Ed ctrl = Open(clip).editCtrl;
		ctrl.ReplacementAudioFile = tone;
		string file = Exported(ctrl, "short-sound.mkv");
		Assert.Equal("175", Probe("stream=nb_read_frames -count_frames -select_streams v", file));
		Assert.Equal(7.0, Duration(file), 1);
	}

	[Fact]
	public void SerializedEditRestoresIntoANewControl()
	{
		Ed ctrl = Open(sm_clip).editCtrl;
		ctrl.Timeline.CutRange(1.0, 2.0);
		ctrl.AddOverlay(Text("TITLE", 0, 1, Ed.OverlaySubType.Title, Ed.Vertical.Center, Color.Transparent), true);
		ctrl.AddOverlay(Text("CAPTION", 1.2, 1.8, Ed.OverlaySubType.Caption, Ed.Vertical.Top, Color.Black), true);
		ctrl.StartTransition = new Ed.TransitionProperties { type = Ed.TransitionType.Freeze };
		ctrl.OrientationFix = RotateFlipType.Rotate180FlipNone;
		ctrl.Obfuscations = new List<Ed.ObfuscationDetails> { new Ed.ObfuscationDetails(1.0, 1, new Rectangle(10, 10, 30, 30), true, true, Ed.ObfuscationType.Ellipse, -1) };
		ctrl.ObfuscationBounds = new SortedList<long, Ed.ObfuscationEffectiveBounds> { { 1, new Ed.ObfuscationEffectiveBounds(1.0, 2.0, 1.0, 2.0) } };
		var state = new Hashtable();
		ctrl.Serialize(state);
		// saved and read back with a BinaryFormatter, as the wizard does
		var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
		var ms = new MemoryStream();
		bf.Serialize(ms, state);
		ms.Position = 0;

		// The first form is disposed here, because the next Open replaces m_form and Dispose would
		// no longer reach it.
		m_form.Dispose();
		Ed copy = Open(null).editCtrl;
		copy.DeSerialize((IDictionary)bf.Deserialize(ms));
		Assert.Equal(sm_clip, copy.FilePath);
		// 3 s: the cut removes one second and the title adds one.
		Assert.Equal(3.0, copy.Timeline.TotalDuration, 1);
		// 1.5 s lies inside the cut from 1 to 2 s.
		Assert.False(copy.Timeline.IsTimeValid(1.5));
		Assert.Equal(new[] { "TITLE", "CAPTION" }, copy.Overlays.Values.Select(o => o.text.text));
		Assert.Equal(Ed.TransitionType.Freeze, copy.StartTransition.type);
		Assert.Equal(RotateFlipType.Rotate180FlipNone, copy.OrientationFix);
		Assert.Equal(new Rectangle(10, 10, 30, 30), copy.Obfuscations[0].rect);
		Assert.Equal(2.0, copy.ObfuscationBounds[1].end);
	}

	[Fact]
	public void ImportedPicturesMakeASlideshowThatExports()
	{
		string red = Path.Combine(Dir, "red.png"), blue = Path.Combine(Dir, "blue.png"), text = Path.Combine(Dir, "readme.txt");
		Solid(Color.Red, 320, 240).Save(red, System.Drawing.Imaging.ImageFormat.Png);
		Solid(Color.Blue, 200, 300).Save(blue, System.Drawing.Imaging.ImageFormat.Png);
		File.WriteAllText(text, "not a picture");
		Ed ctrl = Open(null).editCtrl;
		// The text file sits among the pictures, yet the import succeeds with two slides, so the
		// file that is not a picture is passed over.
		Assert.Equal(Ed.FileLoadResult.Success, ctrl.ImportImages(new[] { red, text, blue }));
		Assert.Null(ctrl.FilePath);
		// Two pictures over 6 s in all.
		Assert.Equal(6.0, ctrl.Timeline.TotalDuration, 1);
		Assert.Equal(2, ctrl.GetOverlaysOfType(Ed.OverlaySubType.Slideshow).Count);
		string file = Exported(ctrl, "slides.mkv");
		Assert.Equal(6.0, Duration(file), 0);
		Bitmap first = FrameAt(file, 1.5), second = FrameAt(file, 4.5);
		Assert.True(Red(first.GetPixel(320, 240)) && Blue(second.GetPixel(320, 240)), "pictures in turn");
		// The blue picture is 200x300, taller than wide, so it is fitted by height with black at
		// the sides; x 100 lies in the left bar.
		Assert.True(Black(second.GetPixel(100, 240)), "a narrow picture is centred on black");
	}
}
