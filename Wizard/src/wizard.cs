/*
 * Supplies the generic wizard framework with its pages, title and finish handling, and launches
 * the wizard. LaunchWizard builds a SolvavioWizardBase form around a provider instance and shows
 * it modally. If the user leaves past the first page without OK, it offers to save the edit
 * control's state, the current template and the mode to state.bin in the startup folder. A
 * successful finish deletes that file. The title follows the license status, and a static handler
 * keeps the open form's caption current when the license changes.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Solvavio.Interfaces;
using System.IO;
using Microsoft.Win32;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Valtania.ResourceManager;
using Braderio.UIBase.ApplicationConfiguration;
using Braderio.UIBase;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using UIControls.StyledControls;
using System.Runtime.Serialization.Formatters.Binary;
using UIControls;


namespace Wizard
{
	public class Wizard : WizardBase.IWizardProvider 
	{

		/// <summary>
		/// The desktop handle, wrapped in WindowWrapper, owns the message boxes shown after the
		/// wizard form has closed.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr GetDesktopWindow();

		public class WindowWrapper : System.Windows.Forms.IWin32Window
		{
			private IntPtr _hwnd;

			public WindowWrapper(IntPtr handle)
			{
				_hwnd = handle;
			}

			public IntPtr Handle
			{
				get { return _hwnd; }
			}
		}

        /// <summary>
        /// Static, so LaunchWizard and the license handler share the same form. It stays set after
        /// the dialog closes.
        /// </summary>
        public static System.Windows.Forms.Form m_wizard_form = null;

		static Wizard()
		{
			UIControls.HelpSystem.OnScreenHelpManager.InitialiseHelpManager();
		}// static Wizard()

		/// <summary>
		/// Shows the wizard modally and, once it closes, may offer to save progress. Errors in writing
		/// the state are reported to the user, other errors are swallowed, and the method always returns true.
		/// </summary>
		public static bool LaunchWizard(out object wizard, Form splashScreen, bool forceLogo)
		{
			Wizard wp = new Wizard();

            // While the form reference is set, a license change updates its title.
            Solvavio.Interfaces.ObjectBroker.LicenseManager.LicenseChanged += new LicenseChangedDelegate(LicenseManager_LicenseChanged);
            System.Collections.Hashtable argTable = new System.Collections.Hashtable();
            // ForceLogo reaches the wizard form through this argument table.
            argTable.Add("ForceLogo", forceLogo);
            m_wizard_form = new SolvavioWizardBase(wp, splashScreen, argTable);
            (m_wizard_form as SolvavioWizardBase).InitializeComponentsExplicitly();
            
			wizard = m_wizard_form;
	
			// Blocks until the wizard closes. Everything after this line works on the closed form.
			m_wizard_form.ShowDialog();
            try
            {
                if (m_wizard_form != null && (m_wizard_form as SolvavioWizardBase).EditControl != null)
                {
                    IntPtr hwnd=GetDesktopWindow();
                    WindowWrapper win32Window = new WindowWrapper(hwnd);

                    // The offer is made only when the user got beyond the first page (CurrentPage
                    // > 1) and did not finish with OK.
                    if ((m_wizard_form as SolvavioWizardBase).CurrentPage > 1 && m_wizard_form.DialogResult != DialogResult.OK)
                    {
                        DialogResult dRes = StyledMessageBox.Show(win32Window,Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_SAVESTATE_TEXT_1"] + Environment.NewLine  + Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_SAVESTATE_TEXT_2"],
                            Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_SAVESTATE_TITLE"], MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (dRes == DialogResult.Yes)
                        {
                            try
                            {
                                System.Collections.Hashtable state = new Hashtable();
                                (m_wizard_form as SolvavioWizardBase).EditControl.Serialize(state);
                                // Template and WizardMode are written after EditControl.Serialize,
                                // so they replace any entries with those keys.
                                state["Template"] = StyleDefinitionManager.CurrentTemplate;
                                state["WizardMode"] = (m_wizard_form as SolvavioWizardBase).Mode;
                                // FileMode.Create replaces any earlier state.bin. Write errors go
                                // to the catch below and are shown to the user.
                                using (FileStream fs = new FileStream(System.IO.Path.Combine(Application.StartupPath,"state.bin"), FileMode.Create))
                                {
                                    BinaryFormatter formatter = new BinaryFormatter();
                                    formatter.Serialize(fs, state);
                                    fs.Close();
                                }
                            }
                            catch (Exception ex)
                            {
                                StyledMessageBox.Show(win32Window, ex.Message,
                                    Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_SAVESTATE_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                }
            }
            catch
            {} // Ignore any error due to pausing at this point - it will be an edge case any way.
			// Returns true whatever the user chose or whatever failed.
			return true;
		}// LaunchWizard()

        private static void LicenseManager_LicenseChanged(ILicenseManager license_manager)
        {
            if (m_wizard_form != null)
            {
                m_wizard_form.Text = _WizardTitle;
            }            
        }

        private static string _WizardTitle
        {
            get {
                string resID;
                // Only a Full product status gets the full title. Every other status uses the
                // trial title.
                if (Solvavio.Interfaces.ObjectBroker.LicenseManager.ProductStatus == ProductStatus.Full)
                    resID = "IDS_WIZ_TITLE_FULL";
                else
                    resID = "IDS_WIZ_TITLE_TRIAL";
                    
                return ApplicationDefinition.StringTable[resID];
            }
        }

		#region IWizardProvider Members

        WizardBase.IntroPage WizardBase.IWizardProvider.IntroductionPage
		{
			get	{  return new wizPage1_Intro(); }
		}

		WizardBase.IWizardPage[] WizardBase.IWizardProvider.MainPages
		{
            get {
                // The framework receives these pages in this order after the introduction page. A
                // new set of instances is made on each read.
                return new IExtendedWizardPage[] {
                
                    new wizPage2_Mode(),
                    new wizPage4_Fix(),
                    new wizPage5_Style(),
                    new wizPage6_SFX(),
                    new wizPage7_Publish()
 
                };
             }
		}

		string WizardBase.IWizardProvider.WizardTitle
		{
            get { return _WizardTitle;  }
		}

        /// <summary>
        /// Nothing happens here, so a state.bin written earlier stays in place.
        /// </summary>
        void WizardBase.IWizardProvider.CleanupFailure(System.Collections.IDictionary vars)
		{
		}

		void WizardBase.IWizardProvider.FinishSuccess(System.Collections.IDictionary vars)
		{
            try
            {
                // Finishing successfully removes any saved state. A failed delete is ignored.
                string fileStatePath = System.IO.Path.Combine(Application.StartupPath, "state.bin");
                if (System.IO.File.Exists(fileStatePath))
                {
                    System.IO.File.Delete(fileStatePath);
                }
            }
            catch { }
		}

        bool WizardBase.IWizardProvider.ShowCloseButton
        {
            get { return true; }
        }

		#endregion
	}// class Wizard : 
}
