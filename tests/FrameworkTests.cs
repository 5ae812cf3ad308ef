/*
 * Checks the wizard form and the styled message box through their real controls. Small fake
 * provider and page types feed a frmWizardBase, and a polling timer answers a modal
 * StyledMessageBox by clicking one of its buttons. Both tests call TestResources.Ensure before
 * they touch any form or ApplicationConfiguration.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using Braderio.UIBase;
using WizardBase;
using Xunit;

public class FrameworkTests
{
	class Intro : IntroPage
	{
		protected override bool CurrentDontShowThisAgain { get; set; }
		protected override bool PersistentDontShowThisAgain { get; set; }
	}

	/// <summary>
	/// Deserialise counts how often the wizard enters the page, so the test can check that Next
	/// entered it exactly once; NextPageIndex is fixed at 1.
	/// </summary>
	class Page : UserControl, IWizardPage
	{
		public int Entered;
		public void Initialise(WizardButtonEnablerCallback forward, WizardButtonEnablerCallback finish) { }
		public void Serialise(IDictionary vars) { }
		public void Undo(IDictionary vars) { }
		public void Deserialise(IDictionary vars) { Entered++; }
		public int NextPageIndex { get { return 1; } }
	}

	/// <summary>
	/// MainPages builds a new array on each call, but it always holds the same Main instance.
	/// CleanupFailure records that the cancel path reached the provider.
	/// </summary>
	class Provider : IWizardProvider
	{
		public Page Main = new Page();
		public IntroPage IntroductionPage { get; } = new Intro();
		public IWizardPage[] MainPages { get { return new IWizardPage[] { Main }; } }
		public string WizardTitle { get { return "Test wizard"; } }
		public bool Cancelled;
		public void CleanupFailure(IDictionary vars) { Cancelled = true; }
		public void FinishSuccess(IDictionary vars) { }
		public bool ShowCloseButton { get { return true; } }
	}

	static Control Find(Control parent, string name)
	{
		// Single throws when the name matches no control or more than one, so each lookup also
		// checks that the button is unique on the form.
		return parent.Controls.Find(name, true).Single();
	}

	[Fact]
	public void WizardFormIsBuiltFromItsTemplateAndItsButtonsReachTheHandlers()
	{
		TestResources.Ensure();
		var provider = new Provider();
		using (var form = new frmWizardBase(provider, null))
		{
			form.Show();
			Assert.Equal("Test wizard", form.Text);
			Assert.True(provider.IntroductionPage.Visible);
			Assert.False(Find(form, "cmdBack").Enabled);

			((Button)Find(form, "cmdNext")).PerformClick();
			Assert.Equal(1, provider.Main.Entered);
			Assert.True(provider.Main.Visible);
			Assert.False(provider.IntroductionPage.Visible);
			Assert.True(Find(form, "cmdBack").Enabled);

			((Button)Find(form, "cmdBack")).PerformClick();
			Assert.True(provider.IntroductionPage.Visible);

			((Button)Find(form, "cmdCancel")).PerformClick();
			Assert.True(provider.Cancelled);
			Assert.Equal(DialogResult.Cancel, form.DialogResult);
		}
	}

	/// <summary>
	/// StyledMessageBox.Show blocks, so a 50 ms WinForms timer does the clicking. Its Tick runs on
	/// the message loop that the modal box pumps, and there it finds the visible box, records the
	/// title and the button texts in control order, and clicks the named button. The result lists
	/// those texts followed by the title.
	/// </summary>
	static string[] ShowAndClick(MessageBoxButtons buttons, string text_to_click, out DialogResult result, string caption = "Title")
	{
		string[] seen = null;
		string title = null;
		var timer = new Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			var box = Application.OpenForms.OfType<StyledMessageBox>().FirstOrDefault();
			if (box == null || !box.Visible)
				return;
			// The timer stops before the click, so a later tick cannot click a second box or the
			// same box again.
			timer.Stop();
			title = box.Text;
			var shown = box.Controls.OfType<ButtonControl>().ToArray();
			seen = shown.Select(b => b.Text).ToArray();
			// First throws if no button carries that text.
			TestResources.Click(shown.First(b => b.Text == text_to_click));
		};
		timer.Start();
		result = StyledMessageBox.Show(null, "first line\\nsecond line", caption, buttons);
		timer.Dispose();
		return seen.Concat(new[] { title }).ToArray();
	}

	[Fact]
	public void MessageBoxShowsTheStringTableButtonsAndReturnsTheOneClicked()
	{
		TestResources.Ensure();
		var table = ApplicationConfiguration.ApplicationDefinition.StringTable;
		DialogResult result;
		var seen = ShowAndClick(MessageBoxButtons.YesNoCancel, table["IDS_MSGBOX_NO"], out result);
		// The buttons come in the order Yes, No, Cancel, and the title comes last.
		Assert.Equal(new[] { table["IDS_MSGBOX_YES"], table["IDS_MSGBOX_NO"], table["IDS_MSGBOX_CANCEL"], "Title" }, seen);
		Assert.Equal(DialogResult.No, result);

		// Without a caption the product's logo name is the title.
		seen = ShowAndClick(MessageBoxButtons.OK, table["IDS_MSGBOX_OK"], out result, null);
		Assert.Equal(ApplicationConfiguration.ApplicationDefinition.Features["LogoName"].SimpleData, seen.Last());
		Assert.Equal(DialogResult.OK, result);
	}
}
