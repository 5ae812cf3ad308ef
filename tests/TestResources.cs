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

	/// <summary>Raises a control's Click as a mouse click would.</summary>
	public static void Click(Control control)
	{
		typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { System.EventArgs.Empty });
	}
}
