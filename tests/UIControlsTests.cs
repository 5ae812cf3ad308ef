/*
 * Exercises the UI control library on real shown forms. Each test builds its controls, places them
 * on a magenta form through Show, drives them with window messages or reflection, and then asserts
 * on painted pixels, raised events and resulting state. Send delivers a message straight to
 * Control's non-public WndProc. MouseClick and the hover helpers build on Send, and OpenTooltip
 * and TooltipText read whichever tooltip form the help manager has opened. Tests that replace the
 * global recent-video finder or set VIDEO_SITE_DIR restore both in finally blocks.
 * TestResources.Ensure runs before any control is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Solvavio.VideoFinder;
using UIControls;
using UIControls.HelpSystem;
using UIControls.StyledControls;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, so every test starts with
/// no tooltip forms left open.
/// </summary>
public class UIControlsTests : IDisposable
{
	/// <summary>A tooltip left open would outlive its control's form.</summary>
	public void Dispose() { Application.OpenForms.OfType<frmCustomTooltip>().ToList().ForEach(t => t.Close()); }

	/// <summary>
	/// No control image is expected to use this colour, so a pixel that differs from it was painted
	/// by the control and not by the form behind it.
	/// </summary>
	static readonly Color Back = Color.Magenta;
	/// <summary>
	/// The form is placed at a fixed screen spot so that PointToScreen and Cursor.Position land on
	/// its controls. The caller owns the returned form and disposes it with using.
	/// </summary>
	static Form Show(Size size, params Control[] controls)
	{
		TestResources.Ensure();
		var form = new Form { BackColor = Back, ClientSize = size, StartPosition = FormStartPosition.Manual, Location = new Point(50, 50) };
		form.Controls.AddRange(controls);
		form.Show();
		// Pumping messages for 100 ms lets handles be created and the first paint happen before a
		// test reads pixels or sends messages.
		TestResources.Pump(100);
		return form;
	}

	/// <summary>Sends a window message to the control as the windowing system would.</summary>
	static void Send(Control c, int msg, int x, int y)
	{
		// wParam is 1 only for message 0x201 and 0 for every other message. lParam packs y into
		// the high 16 bits and x into the low 16, so (30, 12) becomes (12 << 16) | 30 = 786462. An
		// x above 65535 would spill into y's half.
		var m = Message.Create(c.Handle, msg, (IntPtr)(msg == 0x201 ? 1 : 0), (IntPtr)((y << 16) | x));
		// Invoking WndProc by reflection skips the message queue, so the control has handled the
		// message before Send returns. Reading c.Handle creates the handle if the control has none
		// yet.
		typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { m });
	}

	static void MouseClick(Control c, Point at)
	{
		// The cursor is moved first so that code reading Cursor.Position sees the pointer at the
		// same spot the messages carry.
		Cursor.Position = c.PointToScreen(at);
		// The three messages go in this fixed order to one point, so a control that pairs a press
		// with its release sees both at the same place.
		Send(c, 0x200, at.X, at.Y);
		Send(c, 0x201, at.X, at.Y);
		Send(c, 0x202, at.X, at.Y);
	}

	[Fact]
	public void StyledControlsPaintWithTheirImagesAndARoundedButtonClicks()
	{
		TestResources.Ensure();
		var button = new RoundedYellowButton { Size = new Size(75, 24), Text = "Go" };
		int clicks = 0;
		button.Click += (s, e) => clicks++;
		// Each control maps to the resource image it should paint at pixel (3, 3). Because the
		// dictionary is keyed by control, its keys also give the layout order.
		var cases = new Dictionary<Control, string>
		{
			{ button, "Buttons.YellowButton.Normal.left" },
			{ new RoundedGreyButton { Size = new Size(75, 24) }, "Buttons.GreyButton.Normal.left" },
			{ new SmallRoundedYellowButton { Size = new Size(60, 24) }, "Buttons.SmallYellowButton.Normal.left" },
			{ new StyledRadioButton { Size = new Size(100, 20), Checked = true }, "RadioButton.checked" },
			{ new StyledTrackbar { Size = new Size(200, 16) }, "SliderBar.slider" },
			{ new MainStructureButton { Size = new Size(48, 48), Mode = MainStructureButton.ButtonType.Fix }, "Buttons.Structure.Main.Fix.normal" },
			{ new PlaybackButton { Size = new Size(24, 24), Mode = PlaybackButton.ButtonType.Play }, "Buttons.Playback.Play.normal" },
			{ new ControlBarButton { Size = new Size(28, 15), Mode = ControlBarButton.ButtonType.Close }, "Buttons.ControlBar.Close.normal" },
			{ new StyledGroupBox { Size = new Size(100, 60), DrawBorder = true }, "BoundingBox.TL-8x8" },
			{ new CustomControlBar { Size = new Size(200, 16) }, "ControlBar.background" },
		};
		var y = 0;
		// Controls are stacked with a 2 px gap, and y ends as the height the form needs. The 24 px
		// button sits at 0 and the grey button at 26.
		foreach (var c in cases.Keys) { c.Location = new Point(0, y); y += c.Height + 2; }
		using (Show(new Size(220, y), cases.Keys.ToArray()))
		{
			// The form is magenta, so a pixel of the image's colour came from the image.
			foreach (var c in cases)
				using (var painted = new Bitmap(c.Key.Width, c.Key.Height))
				using (var image = (Bitmap)ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images." + c.Value + ".bmp"))
				{
					// DrawToBitmap renders the control alone into a bitmap of its own size, with
					// no other control overlapping it.
					c.Key.DrawToBitmap(painted, new Rectangle(Point.Empty, c.Key.Size));
					Assert.True(painted.GetPixel(3, 3) == image.GetPixel(3, 3), c.Key.GetType().Name + " painted " + painted.GetPixel(3, 3));
					// This rules out a match that only happened because the image and the form
					// share a colour at that pixel.
					Assert.NotEqual(Back.ToArgb(), painted.GetPixel(3, 3).ToArgb());
				}
			// The point (30, 12) lies inside the 75x24 button, and exactly one Click is expected
			// from the three messages.
			MouseClick(button, new Point(30, 12));
			Assert.Equal(1, clicks);
		}
	}

	static T Find<T>(Control parent, string name) where T : Control
	{
		// Searches all descendants by name. Single throws when no control or more than one control
		// has that name.
		return (T)parent.Controls.Find(name, true).Single();
	}

	[Fact]
	public void OverlayPropsApplyRaisesTheTypedTitleWithItsFontColoursAndAnimation()
	{
		TestResources.Ensure();
		var props = new OverlayPropsControl();
		using (Show(new Size(340, 190), props))
		{
			// The animation names must be loaded before "Fade" is chosen below, because a combo
			// box ignores a SelectedItem that is not in its list.
			props.InitializeAnimationList(new[] { "None", "Fade", "Slide" });
			Find<TextBox>(props, "textBox1").Text = "My title";
			props.TabPageIndex = 1;
			var fonts = Find<FontComboBox>(props, "fontComboBox1");
			// The last installed font is used so the test does not depend on any one font name
			// being present.
			var font = fonts.Items.Cast<string>().Last();
			fonts.SelectedItem = font;
			Find<StyleComboBox>(props, "styleComboBox1").SelectedItem = "Bold";
			var text = Find<ColorPicker>(props, "colorPicker1");
			var back = Find<ColorPicker>(props, "colorPicker2");
			// The text colour is set through SelectedItem and the back colour through Value, so
			// both routes into a ColorPicker are covered.
			text.SelectedItem = Color.Red;
			back.Value = Color.Navy;
			Find<ComboBox>(props, "animComboBox1").SelectedItem = "Fade";
			Find<CheckBox>(props, "chkOutline").Checked = true;

			string applied = null;
			TextStyleControl.TextProperties style = null;
			// The handler captures Text and Style at the moment ApplyClicked is raised, before
			// anything else can change them.
			props.ApplyClicked += (s, e) => { applied = props.Text; style = props.Style; };
			MouseClick(Find<Control>(props, "btnApply"), new Point(10, 10));

			// A single tuple comparison reports all seven values together when any one of them is
			// wrong.
			Assert.Equal(Tuple.Create("My title", font, FontStyle.Bold, Color.Red, Color.Navy, "Fade", true),
				Tuple.Create(applied, style.Font.Name, style.Style, style.TextColor, style.BackColor, style.Animation, style.Outline));
		}
	}

	[Fact]
	public void OverlayPropsClearEmptiesItAndTheColourListsFollowTheirIgnoreLists()
	{
		TestResources.Ensure();
		var props = new OverlayPropsControl();
		using (Show(new Size(340, 190), props))
		{
			// Non-default text and scale make it visible that Clear really reset them.
			props.Text = "Old title";
			props.ImageScale = 0.5f;
			bool cleared = false;
			// The button only raises ClearClicked. The handler calls Clear itself, as a host of
			// the control would.
			props.ClearClicked += (s, e) => { cleared = true; props.Clear(); };
			MouseClick(Find<Control>(props, "btnClear"), new Point(10, 10));

			var table = ApplicationConfiguration.ApplicationDefinition.StringTable;
			Assert.Equal(Tuple.Create(true, table["IDS_ADD_TEXT_HERE"], table["IDS_ADD_BUTTON"], (Image)null, 1f),
				Tuple.Create(cleared, props.Text, Find<Control>(props, "btnApply").Text, props.Image, props.ImageScale));
			// Once real text is typed, the button's label changes from the IDS_ADD_BUTTON string
			// to the IDS_APPLY_BUTTON string.
			props.Text = "New";
			Assert.Equal(table["IDS_APPLY_BUTTON"], Find<Control>(props, "btnApply").Text);

			// The text colour hides Transparent, the back colour offers it; both are in hue order.
			props.TabPageIndex = 1;
			var text = Find<ColorPicker>(props, "colorPicker1");
			var back = Find<ColorPicker>(props, "colorPicker2");
			Assert.DoesNotContain(Color.Transparent, text.Items.Cast<object>());
			Assert.Contains(Color.Transparent, back.Items.Cast<object>());
			var hues = text.Items.Cast<Color>().Select(c => c.GetHue()).ToList();
			// The hues must already be in ascending order. Sorting a copy and comparing it checks
			// this without changing the list.
			Assert.Equal(hues.OrderBy(h => h), hues);
			// After Clear, the text colour is back to black.
			Assert.Equal(Color.Black, text.Value);
		}
	}

	[Fact]
	public void ImageTitleLoadsThePictureFileChosen()
	{
		TestResources.Ensure();
		// The 40x30 PNG is written to a fresh folder, so the expected ImagePath afterwards is
		// exactly dir.
		string dir = TempDir(), file = Path.Combine(dir, "logo.png");
		using (var bmp = new Bitmap(40, 30)) bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
		var props = new OverlayPropsControl();
		using (Show(new Size(340, 190), props))
		{
			// The dialog opens in the folder of the last picture and remembers the new one. (Not
			// /tmp: a pipe in the folder hangs Mono's file view.)
			Solvavio.Interfaces.Properties.Settings.Default.ImagePath = TempDir();
			// Choosing the image type shows imagePanel and switches the control to its simplified
			// style.
			Find<RadioButton>(props, "rbImageType").Checked = true;
			Assert.True(props.ImageType);
			Assert.True(Find<Control>(props, "imagePanel").Visible);
			Assert.True(props.StyleSimplified);

			// The open dialog runs its own modal message loop, and this timer still ticks inside
			// that loop, so it can fill the dialog in and close it.
			var timer = new Timer { Interval = 100 };
			timer.Tick += (s, e) =>
			{
				var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
				if (dialog == null) return;
				timer.Stop();
				var label = dialog.Controls.OfType<Label>().First(l => l.Text == "File name:");
				// Takes the combo box of exact type ComboBox whose top is nearest the "File name:"
				// label. Subclassed combo boxes are excluded by the exact type check.
				var name = dialog.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => Math.Abs(c.Top - label.Top)).First();
				name.Text = file;
				dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
			};
			timer.Start();
			// This click does not return until the dialog is dismissed, which is why the timer is
			// disposed only afterwards.
			MouseClick(Find<Control>(props, "pictureBox1"), new Point(10, 10));
			timer.Dispose();

			// ImageSource is the chosen file's name without its extension. The remembered
			// ImagePath becomes that file's folder.
			Assert.Equal(Tuple.Create(new Size(40, 30), "logo", 1f, dir),
				Tuple.Create(props.Image.Size, props.ImageSource, props.ImageScale, Solvavio.Interfaces.Properties.Settings.Default.ImagePath));
		}
	}

	[Fact]
	public void OverlayListMenuMovesAndDeletesTheSelectedRow()
	{
		TestResources.Ensure();
		var list = new NewOverlayList { Size = new Size(336, 120) };
		using (Show(new Size(340, 130), list))
		{
			// Clear leaves only the prompt row, so each Insert goes at Count - 1 to keep the
			// prompt last.
			list.Clear();
			var view = list.ListView;
			int id = 0;
			foreach (var row in new[] { new[] { "B", "2.5", "3" }, new[] { "A", "1", "2" }, new[] { "C", "10", "12" } })
				view.ListItems.Insert(view.ListItems.Count - 1, new StyledListView.ListItem(row[0], row[1], row[2]) { Tag = id++ });
			// Sorting on the first column puts A, B, C in order and leaves the prompt row at the
			// end.
			view.Sort();
			var prompt = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ADD_NEW_LIST_PROMPT"];
			Assert.Equal(new[] { "A", "B", "C", prompt }, view.ListItems.Select(i => i.Data[0]));
			list.SetSelectionByID(0);
			Assert.Equal("B", view.SelectedItem.Data[0]);

			var raised = new List<string>();
			var ids = new[] { "MOVE_UP", "MOVE_DOWN", "MOVE_TOP", "MOVE_BOTTOM", "DELETE" };
			var events = new[] { "ListMoveUpRequested", "ListMoveDownRequested", "ListMoveTopRequested", "ListMoveBottomRequested", "ListDeleteRequested" };
			// Subscribes to the five events by name through reflection. Copying ids[i] into
			// raisedId gives each handler its own value and not the loop variable.
			for (int i = 0; i < ids.Length; i++)
			{
				var raisedId = ids[i];
				typeof(NewOverlayList).GetEvent(events[i]).AddEventHandler(list, new EventHandler((s, e) => raised.Add(raisedId)));
			}
			// For each menu ID, this reselects the row, opens the context menu, and clicks the
			// entry if the menu has it. The returned IDs show which entries were offered.
			Func<int, string[]> clickAll = index =>
			{
				raised.Clear();
				foreach (var item in ids)
				{
					view.SelectedIndex = index;
					var menu = (AdvancedContextMenu)view.ContextMenuStrip;
					menu.Show(view, new Point(5, 5));
					TestResources.Pump(20);
					var entry = menu.ChildByID(item);
					if (entry != null) entry.PerformClick();
					menu.Close();
				}
				return raised.ToArray();
			};
			// The middle row offers all five entries, the first row lacks the upward moves, the
			// last data row lacks the downward moves, and the prompt row offers nothing.
			Assert.Equal(ids, clickAll(1));
			Assert.Equal(new[] { "MOVE_DOWN", "MOVE_BOTTOM", "DELETE" }, clickAll(0));
			Assert.Equal(new[] { "MOVE_UP", "MOVE_TOP", "DELETE" }, clickAll(2));
			Assert.Empty(clickAll(3));

			list.ResetPopupMenu("DeleteOnlyPopupMenu");
			// Distinct collapses repeated IDs, so only the set of events raised under this menu is
			// compared.
			Assert.Equal(new[] { "DELETE" }, clickAll(1).Distinct());
			// An unknown menu name throws a plain Exception carrying that message.
			Assert.Equal("Invalid Menu ID", Assert.Throws<Exception>(() => list.ResetPopupMenu("NoSuchMenu")).Message);
		}
	}

	static frmCustomTooltip OpenTooltip()
	{
		// Only a visible tooltip form counts. A closed or hidden one returns null.
		return Application.OpenForms.OfType<frmCustomTooltip>().FirstOrDefault(f => f.Visible);
	}

	static string TooltipText(frmCustomTooltip tip)
	{
		// The text the tooltip shows is read from its private m_tooltip field.
		return (string)typeof(frmCustomTooltip).GetField("m_tooltip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tip);
	}

	static void Hover(Form form, Control c)
	{
		Cursor.Position = c.PointToScreen(new Point(c.Width / 2, c.Height / 2));
		Send(c, 0x200, c.Width / 2, c.Height / 2);
		// There is a 300 ms pause between the move and message 0x2A1 so the control sees the
		// pointer resting first.
		TestResources.Pump(300);
		Send(c, 0x2A1, c.Width / 2, c.Height / 2);
		// The manager shows a tooltip once the pointer has rested for two seconds.
		for (int i = 0; i < 25 && OpenTooltip() == null; i++)
		{
			// The loop gives up after 25 rounds of 100 ms, about 2.5 s. ShowTooltips is called
			// each round so the manager can notice that the wait is over.
			TestResources.Pump(100);
			CustomTooltipManager.ShowTooltips(form);
		}
	}

	[Fact]
	public void HoveringAControlWithAHelpEntryShowsItsTooltipUntilThePointerLeaves()
	{
		TestResources.Ensure();
		// The help manager must be initialised before tooltips can be attached to a page's
		// controls.
		OnScreenHelpManager.InitialiseHelpManager();
		var play = new Button { Name = "cmdPlayPause", Location = new Point(20, 20), Size = new Size(80, 30) };
		var other = new Button { Name = "cmdOther", Location = new Point(20, 90), Size = new Size(80, 30) };
		using (var form = Show(new Size(200, 150), play, other))
		{
			// The resolver maps each help ID to the form's direct child with that name, or to null
			// when there is none.
			OnScreenHelpManager.InitialiseTooltipsOnPage("videoplayer_normal", id => form.Controls.Find(id, false).FirstOrDefault());
			Hover(form, play);
			var tip = OpenTooltip();
			Assert.NotNull(tip);
			Assert.Equal("Play or pause the video.", TooltipText(tip));

			// Leaving the control closes it; a control without a help entry gets none.
			Hover(form, other);
			Assert.Null(OpenTooltip());
			// A control with no help entry looks up as the empty string.
			Assert.Equal("", OnScreenHelpManager.LookupTooltip("videoplayer_normal", "cmdOther"));
		}
	}

	static string TempDir()
	{
		// The GUID in "N" format is 32 hex digits with no hyphens, so every call gets a new, empty
		// folder.
		var dir = Path.Combine(Path.GetTempPath(), "uicontrols-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>The description in the tooltip the list shows over its first video.</summary>
	static string HoverFirstVideo(UploadedVideoList list)
	{
		// The point 80 px down at mid width is where the first video entry is hit. Only a move is
		// sent, and the tooltip is read 50 ms later, or null if none is open.
		var at = new Point(list.Width / 2, 80);
		Cursor.Position = list.PointToScreen(at);
		Send(list, 0x200, at.X, at.Y);
		TestResources.Pump(50);
		var tip = OpenTooltip();
		return tip == null ? null : TooltipText(tip);
	}

	[Fact]
	public void VideoListShowsTheRecentVideosOfTheListFileAndOpensTheOneClicked()
	{
		TestResources.Ensure();
		var dir = TempDir();
		var video = Path.Combine(dir, "holiday clip.mp4");
		var listFile = Path.Combine(dir, "lists", "RecentVideos.xml");

		var older = Path.Combine(dir, "older.mp4");
		// The list file sits in a "lists" folder that does not exist yet. With no file, the finder
		// lists nothing.
		var finder = new MRUVideoFinder(listFile);
		Assert.Empty(finder.GetVideosForUser("", -1));
		finder.AddVideo(video, null);
		finder.AddVideo(older, null);
		// Adding a path already listed returns that entry, now with the thumbnail. Its title
		// defaults to the file name without extension, "holiday clip".
		var added = finder.AddVideo(video, new Bitmap(40, 30));
		Assert.Equal("holiday clip", added.Title);
		added.Title = "Holiday";
		added.Description = "Our holiday";
		added.URL = "https://videos.example/v/1";
		// Flush writes the list, including the edited title, description and URL, to listFile so a
		// new finder can read it.
		finder.Flush();

		// A new finder reads the file: a file added again is listed once, on top.
		VideoFinderManager.MRUVideoFinder = new MRUVideoFinder(listFile);
		var read = VideoFinderManager.MRUVideoFinder.GetVideosForUser("", -1);
		// The video added first but added again comes before older, and it appears only once.
		Assert.Equal(new[] { video, older }, read.Select(v => v.Path));
		Assert.Equal(Tuple.Create("Holiday", "Our holiday", "https://videos.example/v/1", new Size(40, 30)),
			Tuple.Create(read[0].Title, read[0].Description, read[0].URL, read[0].Thumbnail.Size));
		Assert.Null(read[1].Thumbnail);
		// A limit of 1 returns a single video, while -1 returned both.
		Assert.Single(VideoFinderManager.MRUVideoFinder.GetVideosForUser("", 1));

		// The local file wins over the URL. Mono's shell-execute starts only executable files (a
		// plain video gets "Access denied"), so the "video" is a script that records its start.
		var opened = Path.Combine(dir, "opened.txt");
		// The video file is overwritten with a shell script that writes "started" into opened.txt,
		// so running it can be detected.
		File.WriteAllText(video, "#!/bin/sh\necho started > '" + opened + "'\n");
		System.Diagnostics.Process.Start("chmod", "+x '" + video + "'").WaitForExit();
		// VIDEO_SITE_DIR points at a folder that does not exist, so the list shows the recent
		// videos and the click goes to the local file.
		Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", Path.Combine(dir, "no site"));
		try
		{
			var list = new UploadedVideoList { Size = new Size(200, 330) };
			using (Show(new Size(200, 330), list))
			{
				TestResources.Pump(700);
				Assert.Equal("Our holiday", HoverFirstVideo(list));
				MouseClick(list, new Point(100, 80));
				// Waits up to 50 rounds of 100 ms for the started process to write its file.
				for (int i = 0; i < 50 && !File.Exists(opened); i++) TestResources.Pump(100);
				Assert.Equal("started", File.ReadAllText(opened).Trim());
			}
		}
		finally
		{
			Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", null);
			// A new finder on the default file replaces the test list for the tests that follow.
			VideoFinderManager.MRUVideoFinder = new MRUVideoFinder(MRUVideoFinder.DefaultFile);
		}
	}

	[Fact]
	public void VideoListShowsTheFeaturedVideosOfTheSiteNewestFirst()
	{
		TestResources.Ensure();
		var dir = TempDir();
		var video = Path.Combine(dir, "clip.mp4");
		// The clip is 16 zero bytes. Nothing here decodes it.
		File.WriteAllBytes(video, new byte[16]);
		var site = new VideoSite.Site(Path.Combine(dir, "site"));
		site.Put(video, "Older", "The first upload", null);
		// The 20 ms pause gives the second upload a later time, so "Newest" reliably sorts first.
		System.Threading.Thread.Sleep(20);
		site.Put(video, "Newest", "The second upload", null);

		Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", site.Folder);
		// A list file that does not exist keeps recent videos out of this test.
		VideoFinderManager.MRUVideoFinder = new MRUVideoFinder(Path.Combine(dir, "none.xml"));
		try
		{
			var featured = VideoFinderManager.SelectedVideoFinder.GetTubeWizFeaturedVideos(10);
			Assert.Equal(new[] { "Newest", "Older" }, featured.Select(v => v.Title));
			// Featured videos have no local Path. Their URL is a file URI, and the file it names
			// exists.
			Assert.Equal(Tuple.Create("", true), Tuple.Create(featured[0].Path, File.Exists(new Uri(featured[0].URL).LocalPath)));
			Assert.Single(VideoFinderManager.SelectedVideoFinder.GetTubeWizFeaturedVideos(1));

			var list = new UploadedVideoList { Size = new Size(200, 330) };
			using (Show(new Size(200, 330), list))
			{
				TestResources.Pump(700);
				Assert.Equal("The second upload", HoverFirstVideo(list));
			}

			// A site that cannot be read gives no featured videos rather than an error.
			Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", video);
			Assert.Empty(VideoFinderManager.SelectedVideoFinder.GetTubeWizFeaturedVideos(10));
		}
		finally
		{
			Environment.SetEnvironmentVariable("VIDEO_SITE_DIR", null);
			VideoFinderManager.MRUVideoFinder = new MRUVideoFinder(MRUVideoFinder.DefaultFile);
		}
	}
}
