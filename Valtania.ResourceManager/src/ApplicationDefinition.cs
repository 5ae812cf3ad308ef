using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Valtania.ResourceManager
{
	public class ApplicationDefinition:IDisposable
	{
		StringTable		m_string_table	= null;
		Resources		m_resources		= null;
		FeatureManager	m_features		= null;
		UserInterfaceManager m_ui		= null;
		MenuManager		m_menus			= null;

		// Full initialisation, looks up the resources.dll associated with the EXE,
		// and uses it to find the required resources
		public void Initialise()
		{
			// Without an entry assembly (for example when hosted by a designer or test runner)
			// nothing is loaded and every manager stays null.
			if(Assembly.GetEntryAssembly() != null)
			{
				string resources_dll = GetResourceDLL();
				// LoadFile needs the absolute path built from the executable's folder; both DLLs
				// must sit beside the EXE.
				Assembly dll_assembly = System.Reflection.Assembly.LoadFile(resources_dll);
				Initialise(dll_assembly);

				string features_dll = GetFeaturesDLL();
				Assembly feature_assembly = System.Reflection.Assembly.LoadFile(features_dll);
				InitialiseFeatures(feature_assembly);
			}
		}

		// Initialise with a manually loaded assembly
		public void Initialise(Assembly assembly)
		{
			Initialise(assembly, "");
		}
		
		// As for Initialise(Assembly) but this will look for the assembly
		// in the given prefixed namespace, rather than the global namespace
		public void Initialise(Assembly assembly, string prefix)
		{
			// The prefix is prepended as is, so a non-empty prefix must end with a dot, e.g.
			// "App." gives "App.Resources.Resources.".
			m_resources		= new Resources(assembly, string.Format("{0}Resources.Resources.", prefix));
			m_string_table	= new StringTable(assembly, prefix);
			m_ui			= new UserInterfaceManager(assembly, prefix);
			m_menus			= new MenuManager(assembly, prefix);
		}

		/// <summary>
		/// Features come from a separate assembly, so Initialise(Assembly) alone leaves Features
		/// null.
		/// </summary>
		public void InitialiseFeatures(Assembly assembly)
		{
			m_features = new FeatureManager(assembly);
		}

		private string GetResourceDLL()
		{
			string application_folder = Path.GetDirectoryName(Application.ExecutablePath);
			return Path.Combine(application_folder, "resources.dll");
		}

		private string GetFeaturesDLL()
		{
			string application_folder = Path.GetDirectoryName(Application.ExecutablePath);
			return Path.Combine(application_folder, "features.dll");
		}

		#region IDisposable Members
		/// <summary>
		/// Each manager is disposed only if it was created, so Dispose does not expect both
		/// resource and feature initialisation to have run.
		/// </summary>
		public void Dispose()
		{
			if(m_resources != null) m_resources.Dispose();
			if(m_string_table != null) m_string_table.Dispose();
			if(m_features != null) m_features.Dispose();
			if(m_ui != null) m_ui.Dispose();
			if(m_menus != null) m_menus.Dispose();
		}
		#endregion

		public StringTable StringTable
		{
			get { return m_string_table; }
		}

		public Resources Resources
		{
			get 
			{ 
				// Only Resources initialises lazily; the other properties return null until an
				// Initialise overload has been called.
				if(m_resources == null)
				{
					Initialise();
				}
				return m_resources; 
			}
		}

		public FeatureManager Features
		{
			get { return m_features; }
		}

		public UserInterfaceManager UserInterface
		{
			get { return m_ui; }
		}

		public MenuManager Menus
		{
			get { return m_menus; }
		}
	}
}
