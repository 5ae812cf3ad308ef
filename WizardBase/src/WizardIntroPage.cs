/*
 * Stores per-user check box flags in the registry and provides an abstract intro page for wizards.
 * The intro page keeps the two enabler callbacks from Initialise. Deserialise copies the persisted
 * "don't show again" flag into the page's current state, enables Next and disables Finish.
 * Serialise writes the current flag back to its persisted form. SkipIntroPage exposes the
 * persisted flag so the host can start past this page.
 */
using System;
using Braderio.UIBase;
using Microsoft.Win32;
using System.Collections;

namespace WizardBase
{
	/// <summary>
	/// Summary description for WizardRegistryHandler.
	/// </summary>
	public class WizardRegistryHandler
	{
		
		public WizardRegistryHandler()
		{
		}

		public static bool GetCheckBoxState(string wizard_name, string checkbox)
		{
			bool return_value = false;

			try
			{
				// CreateSubKey opens the per-wizard key under the current user, creating it if
				// absent, so a missing value reads as null and gives false. Any registry error is
				// swallowed and also gives false.
				RegistryKey wizard = Registry.CurrentUser.CreateSubKey( string.Format( "Software\\Lumenfield\\Sitescape\\Wizards\\{0}", wizard_name ) );
				object val = wizard.GetValue(checkbox);
				if(val != null)
				{
					// Any stored integer above zero counts as checked: 1 gives true, 0 gives
					// false.
					return_value = (Convert.ToInt32(val) > 0);
				}
			}
			catch
			{
			}

			return return_value;
		}

		public static void SetCheckBoxState(string wizard_name, string checkbox, bool val)
		{
			try
			{
				RegistryKey wizard = Registry.CurrentUser.CreateSubKey( string.Format( "Software\\Lumenfield\\Sitescape\\Wizards\\{0}", wizard_name ) );
				// Stored as 1 or 0 so that GetCheckBoxState reads it back through Convert.ToInt32;
				// write errors are ignored.
				wizard.SetValue(checkbox,(val ? 1 : 0));
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Summary description for IntroPage.
	/// </summary>
	public abstract class IntroPage : ControlBase, IWizardPage
	{
		private WizardButtonEnablerCallback m_forward_enabler = null;
		private WizardButtonEnablerCallback m_finish_enabler = null;

		public IntroPage() : base("", null)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		public IntroPage(string ui_name, Valtania.ResourceManager.UIFunctionality ui_functionality) : base(ui_name, ui_functionality)
		{
		}

		public virtual void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler)
		{
			m_finish_enabler = finish_enabler;
			m_forward_enabler = forward_enabler;
		}

		public virtual void Serialise(IDictionary vars)
		{
			PersistentDontShowThisAgain = CurrentDontShowThisAgain;
		}

		public virtual void Deserialise(IDictionary vars)
		{
			CurrentDontShowThisAgain = PersistentDontShowThisAgain;

			// Exceptions thrown by the callbacks are ignored, so restoring the page never fails
			// because of button state.
			try
			{
				if(m_forward_enabler != null)
				{
					m_forward_enabler(this, true);
				}

				if(m_finish_enabler != null)
				{
					m_finish_enabler(this, false);
				}
			}
			catch
			{
			}
		}

		public virtual void Undo(IDictionary vars)
		{
		}

		public virtual int NextPageIndex
		{
			get
			{
				// Defaults to 1, the first main page in the host's list, unless a subclass
				// overrides it.
				return 1;
			}
		}

		protected abstract bool CurrentDontShowThisAgain { get; set; }
		protected abstract bool PersistentDontShowThisAgain { get; set; }

		public bool SkipIntroPage
		{
			get
			{
				return PersistentDontShowThisAgain;
			}
		}
	}
}
