using System.Windows.Forms;
using Valtania.ResourceManager;

namespace Braderio.UIBase
{
	/// <summary>
	/// A form whose children are built from a UI template of the application definition. The
	/// template's events are handled by the given implementation. An empty template name builds
	/// nothing (designer use).
	/// </summary>
	public class FormBase : System.Windows.Forms.Form
	{
		protected System.ComponentModel.IContainer components = null;

		private UIFunctionality m_functionality = null;
		private ControlBuilder m_builder = null;

		//---------------------------------------------------------------------

		public FormBase(string ui_name, UIFunctionality ui_functionality)
		{
			m_functionality = ui_functionality;
			m_builder = UIConstruction.Build(this, ui_name, ui_functionality);
		}

		//---------------------------------------------------------------------

		public UIFunctionality Functionality
		{
			get { return m_functionality; }
		}

		//---------------------------------------------------------------------

		public void ExplicitlyRequestHelpPage()
		{
			m_builder.ExplicitlyRequestHelpPage();
		}
	}

	/// <summary>
	/// A user control whose children are built from a UI template, as for FormBase.
	/// </summary>
	public class ControlBase : System.Windows.Forms.UserControl
	{
		protected System.ComponentModel.IContainer components = null;

		private UIFunctionality m_functionality = null;
		private ControlBuilder m_builder = null;

		//---------------------------------------------------------------------

		public ControlBase(string ui_name, UIFunctionality ui_functionality)
		{
			m_functionality = ui_functionality;
			m_builder = UIConstruction.Build(this, ui_name, ui_functionality);
		}

		//---------------------------------------------------------------------

		public UIFunctionality Functionality
		{
			get { return m_functionality; }
		}

		//---------------------------------------------------------------------

		public void ExplicitlyRequestHelpPage()
		{
			m_builder.ExplicitlyRequestHelpPage();
		}
	}

	internal class UIConstruction
	{
		/// <summary>
		/// Builds the template's controls into the parent between the implementation's pre- and
		/// post-construction calls; returns null when there is no template.
		/// </summary>
		public static ControlBuilder Build(Control parent, string ui_name, UIFunctionality ui_functionality)
		{
			if (ui_functionality == null || ui_name == null || ui_name.Length == 0)
				return null;

			ui_functionality.OnPreConstruction();
			ControlBuilder builder = new BasicControlBuilder(parent, ui_name, ui_functionality, global::ApplicationConfiguration.ApplicationDefinition);
			ui_functionality.OnPostConstruction();
			return builder;
		}
	}
}
