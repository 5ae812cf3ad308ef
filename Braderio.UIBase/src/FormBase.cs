using System.Windows.Forms;
using Valtania.ResourceManager;

namespace Braderio.UIBase
{
	/// <summary>
	/// A form whose children are built from a UI template of the application definition. The
	/// template's events are handled by the given implementation, which finishes its wiring when
	/// the form is first shown. An empty template name builds nothing (designer use).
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

		/// <summary>
		/// The implementation finishes its wiring once the control is placed and first shown,
		/// after the wizard has initialised it.
		/// </summary>
		protected override void OnCreateControl()
		{
			if (m_builder != null)
				m_functionality.OnPostConstruction();
			base.OnCreateControl();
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

		//---------------------------------------------------------------------

		/// <summary>
		/// The implementation finishes its wiring once the control is placed and first shown,
		/// after the wizard has initialised it.
		/// </summary>
		protected override void OnCreateControl()
		{
			if (m_builder != null)
				m_functionality.OnPostConstruction();
			base.OnCreateControl();
		}
	}

	internal class UIConstruction
	{
		/// <summary>
		/// Builds the template's controls into the parent after the implementation's
		/// pre-construction call; returns null when there is no template.
		/// </summary>
		public static ControlBuilder Build(Control parent, string ui_name, UIFunctionality ui_functionality)
		{
			if (ui_functionality == null || ui_name == null || ui_name.Length == 0)
				return null;

			ui_functionality.OnPreConstruction();
			return new BasicControlBuilder(parent, ui_name, ui_functionality, global::ApplicationConfiguration.ApplicationDefinition);
		}
	}
}
