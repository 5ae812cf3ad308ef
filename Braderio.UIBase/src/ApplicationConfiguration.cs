using Valtania.ResourceManager;

/// <summary>
/// The application's one definition: strings, resources, features, user interface and menus.
/// The program calls ApplicationDefinition.Initialise() once at start-up, which loads
/// resources.dll and features.dll from the executable's folder.
/// </summary>
public static class ApplicationConfiguration
{
	private static Valtania.ResourceManager.ApplicationDefinition sm_definition = new Valtania.ResourceManager.ApplicationDefinition();

	//---------------------------------------------------------------------

	public static Valtania.ResourceManager.ApplicationDefinition ApplicationDefinition
	{
		get { return sm_definition; }
	}

	//---------------------------------------------------------------------

	public static Valtania.ResourceManager.ApplicationDefinition Core
	{
		get { return sm_definition; }
	}
}

namespace Braderio.UIBase.ApplicationConfiguration
{
	/// <summary>
	/// The same definition reached through <c>using Braderio.UIBase.ApplicationConfiguration;</c>.
	/// </summary>
	public static class ApplicationDefinition
	{
		public static StringTable StringTable
		{
			get { return global::ApplicationConfiguration.ApplicationDefinition.StringTable; }
		}

		public static Resources Resources
		{
			get { return global::ApplicationConfiguration.ApplicationDefinition.Resources; }
		}

		public static FeatureManager Features
		{
			get { return global::ApplicationConfiguration.ApplicationDefinition.Features; }
		}

		public static MenuManager Menus
		{
			get { return global::ApplicationConfiguration.ApplicationDefinition.Menus; }
		}
	}
}
