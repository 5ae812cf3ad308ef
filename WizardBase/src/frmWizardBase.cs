/*
 * Hosts a wizard dialog whose behaviour lives in the nested Implementation. It builds the page
 * list (intro first, then the provider's main pages), shows one page at a time and keeps a stack
 * of visited indices for Back. Pages share one Hashtable seeded with the core object and caller
 * defaults: moving forward serialises the old page, going back undoes the target page, and each
 * page is deserialised when shown. Finish serialises visible pages before FinishSuccess, and
 * Cancel undoes them before CleanupFailure. On move or activation the form also calls static
 * methods on a reflected "Encoder" type.
 */
using System;
using Braderio.UIBase;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace WizardBase
{
	/// <summary>
	/// Summary description for WizardShow.
	/// </summary>
	public class frmWizardBase : FormBase
	{
		/// <summary>
		/// Win32 command id for the system menu's Close item, and the flags passed to
		/// EnableMenuItem.
		/// </summary>
		private const int SC_CLOSE=0xF060;
		private const int MF_ENABLED=0x0;
		private const int MF_GREYED=0x1;
		private const int MF_BYCOMMAND=0x0;

		[DllImport("user32")]
		private static extern IntPtr GetSystemMenu(IntPtr hWnd,int revert);
		[DllImport("user32")]
		private static extern int EnableMenuItem(IntPtr hWndMenu,int itemID,int enable);

		/// <summary>
		/// Caches the reflected type after the first successful lookup; a null result is retried on
		/// each call.
		/// </summary>
		private System.Type m_pvType = null;
		private bool m_bCloseEnabled = true;

		public frmWizardBase() : base("", null)
		{
			Application.EnableVisualStyles();

			//
			// Required for Windows Form Designer support
			//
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			//
			// frmWizardBase
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(632, 453);
			this.ControlBox = false;
			this.Name = "frmWizardBase";
			this.ShowInTaskbar = false;
			this.Text = "frmWizardBase";
        }
		#endregion

		/// <summary>
		/// Only this constructor subscribes to Move and Activated. It starts with an empty set of
		/// default variables.
		/// </summary>
		public frmWizardBase(IWizardProvider provider, object context) : this(provider, context, new Hashtable())
		{
			this.Move += new EventHandler(frmWizardBase_Move);
			this.Activated += new EventHandler(frmWizardBase_Activated);
		}

		private string GetProVideoDLLPath()
		{			
			string dll_path = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
			return System.IO.Path.Combine(dll_path, "ProVideoCore.dll");
		}

		/// <summary>
		/// Loads the DLL beside the executable with Assembly.LoadFile and returns the first
		/// exported type named "Encoder". Any load or reflection error yields null.
		/// </summary>
		private System.Type GetPVEncoder()
		{
			try
			{
				if(m_pvType != null)
					return m_pvType;

				System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFile(GetProVideoDLLPath());
				if(assembly != null)
				{
					Type[] list = assembly.GetExportedTypes();
					foreach(Type t in list)
					{
						if(t.Name == "Encoder")
						{
							m_pvType = t;
							return m_pvType;
						}
					}
				}
			}
			catch{}

			return null;
		}

		private void frmWizardBase_Activated(object sender, EventArgs e)
		{
			try
			{
				System.Type pvEnc = GetPVEncoder();
				if(pvEnc != null)
				{
					// GetMethod finds a public method by name, and Invoke with a null target works
					// only for a static method without parameters. Errors are swallowed, so
					// activation never fails here.
					System.Reflection.MethodInfo mi = pvEnc.GetMethod("RestoreOverlay");
					if(mi != null)
					{
						mi.Invoke(null,null);
					}
				}
			}
			catch{}
		}

		private void frmWizardBase_Move(object sender, EventArgs e)
		{
			try
			{
				System.Type pvEnc = GetPVEncoder();
				if(pvEnc != null)
				{
					System.Reflection.MethodInfo mi = pvEnc.GetMethod("RefreshAllPreviews");
					if(mi != null)
					{
						mi.Invoke(null,null);
					}
				}
			}
			catch{}
		}

		/// <summary>
		/// Implementation receives the provider and the defaults as the base form's functionality
		/// object. Setting CloseEnabled reads Handle, which creates the window handle if it doesn't
		/// exist yet.
		/// </summary>
		public frmWizardBase(IWizardProvider provider, object context, Hashtable default_vars)  : base("frmWizardBase", new Implementation(provider, default_vars))
		{
			this.Text = provider.WizardTitle;
			CloseEnabled = provider.ShowCloseButton;			
		}

		private Implementation Impl
		{
			get
			{
				return Functionality as Implementation;
			}
		}

		public IDictionary Variables
		{
			get
			{
				return (Functionality as Implementation).Variables;
			}
		}

		public void ExplicitlyEnableBackButton(bool enable)
		{
			(Functionality as Implementation).ExplicitlyEnableBackButton(enable);
		}

		public bool CloseEnabled
		{
			get
			{
				return m_bCloseEnabled;
			}
			set
			{
				// With MF_BYCOMMAND the item is found by its SC_CLOSE command id. Only the
				// system-menu entry is greyed or enabled.
				int state = MF_ENABLED;

				if (value)
				{
					state = MF_ENABLED;
				}
				else
				{
					state = MF_GREYED;
				}
				EnableMenuItem(GetSystemMenu(this.Handle, 0),SC_CLOSE,state);

				m_bCloseEnabled = value;
			}
		}
		/// <summary>
		/// Runs the CloseEnabled setter again with the stored value, reapplying it to the system
		/// menu.
		/// </summary>
		private void OnSizeChanged(object sender, EventArgs e)
		{
			CloseEnabled = m_bCloseEnabled;
		}

		private class Implementation : Valtania.ResourceManager.UIFunctionality
		{
			private int m_page_idx = 0;
			/// <summary>
			/// Pages in index order: 0 is the intro page and 1 onward are the main pages. Every
			/// NextPageIndex value indexes into this list.
			/// </summary>
			private System.Collections.ArrayList m_pages = new System.Collections.ArrayList();
			private Hashtable m_vars = new Hashtable();
			private IWizardProvider m_provider = null;
			/// <summary>
			/// Holds the indices of pages left by Next, plus the intro page when it is skipped.
			/// Back pops from it, and ShowCurrentPage enables Back only while it is non-empty.
			/// </summary>
			private Stack m_page_history = new Stack();

			public IDictionary Variables
			{
				get
				{
					return m_vars;
				}
			}

			public Implementation(IWizardProvider provider, Hashtable default_vars)
			{
				// "Core" is set before the defaults are copied, so a default with the key "Core"
				// replaces it.
				m_vars["Core"] = ApplicationConfiguration.Core;

				foreach(DictionaryEntry de in default_vars)
				{
					m_vars[de.Key] = de.Value;
				}

				m_provider = provider;
			}

			public override void OnPostConstruction()
			{
				// After base post-construction the pages are added, and the start page is shown
				// with serialize false, so it gets Undo and then Deserialise.
				base.OnPostConstruction ();

				InitialiseButtons();
				InitialisePages(m_provider);

				ShowCurrentPage(m_page_idx, false);
			}

			private void InitialiseButtons()
			{
				cmdCancel.KeyUp += new KeyEventHandler(ExplicitHelpEventHandler);
				cmdBack.KeyUp += new KeyEventHandler(ExplicitHelpEventHandler);
				cmdFinish.KeyUp += new KeyEventHandler(ExplicitHelpEventHandler);
				cmdNext.KeyUp += new KeyEventHandler(ExplicitHelpEventHandler);
			}

			private void ExplicitHelpEventHandler(object sender, KeyEventArgs e)
			{
				// F1 on any of the four buttons asks the current page for its help page when that
				// page is a ControlBase.
				if(e.KeyCode == Keys.F1)
				{
					if(CurrentPage is ControlBase)
					{
						(CurrentPage as ControlBase).ExplicitlyRequestHelpPage();
					}
				}
			}

			// controls
			protected System.Windows.Forms.Panel Panel0 { get { return this.ControlByName("Panel0") as System.Windows.Forms.Panel; } }
			protected System.Windows.Forms.Button cmdCancel { get { return this.ControlByName("cmdCancel") as System.Windows.Forms.Button; } }
			protected System.Windows.Forms.Button cmdBack { get { return this.ControlByName("cmdBack") as System.Windows.Forms.Button; } }
			protected System.Windows.Forms.Button cmdNext { get { return this.ControlByName("cmdNext") as System.Windows.Forms.Button; } }
			protected System.Windows.Forms.Button cmdFinish { get { return this.ControlByName("cmdFinish") as System.Windows.Forms.Button; } }
			protected System.Windows.Forms.PictureBox pbLeft { get { return this.ControlByName("pbLeft") as System.Windows.Forms.PictureBox; } }

			private void InitialisePages(IWizardProvider provider)
			{
				IntroPage intro_page = provider.IntroductionPage;
				AddPage(intro_page);

				IWizardPage[] main_pages = provider.MainPages;
				foreach(IWizardPage page in main_pages)
				{
					AddPage(page);
				}

				// When the persisted flag says skip, index 0 is pushed so Back can still reach the
				// intro page, and the start index becomes the intro's NextPageIndex, 1 by default.
				if(intro_page.SkipIntroPage)
				{
					m_page_history.Push(m_page_idx);
					m_page_idx = intro_page.NextPageIndex;
				}
			}

			private void AddPage(IWizardPage page)
			{
				// Each page must also be a Control. It is placed to the right of pbLeft when that
				// exists, hidden, added to the form and given the two enabler callbacks.
				Control c = page as Control;
				if(pbLeft != null)
				{
					c.Location = new System.Drawing.Point(pbLeft.Width,0);
				}
				else
				{
					c.Location = new System.Drawing.Point(0,0);
				}
				c.Visible = false;

				Parent.Controls.Add(c);

				page.Initialise(new WizardButtonEnablerCallback(ForwardEnable), new WizardButtonEnablerCallback(FinishEnable));

				m_pages.Add(page);
			}

			private void ShowCurrentPage(int new_page_idx, bool serialize)
			{
				// For a forward move the outgoing page, still at m_page_idx, saves into m_vars.
				// For the first display and for Back, the incoming page first undoes its earlier
				// contribution, then reads the variables.
				try
				{
					//	if we've got a page already, cache all the values
					if(serialize)
					{
						(m_pages[m_page_idx] as IWizardPage).Serialise(m_vars);
					}
					else
					{
						(m_pages[new_page_idx] as IWizardPage).Undo(m_vars);
					}
					(m_pages[new_page_idx] as IWizardPage).Deserialise(m_vars);

					(m_pages[new_page_idx] as Control).Visible = true;
					// The index changes only after the new page is shown; any exception in these
					// steps leaves it unchanged and is reported in an error message box.
					m_page_idx = new_page_idx;

					//	finally, enable/disable the buttons
					cmdBack.Enabled = (m_page_history.Count > 0);
				}
				catch(Exception ex)
				{
					StyledMessageBox.Show(Parent, ex.Message, ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			private IWizardPage CurrentPage
			{
				get
				{
					return m_pages[m_page_idx] as IWizardPage;
				}
			}

			public void cmdCancel_Click(object sender, EventArgs e)
			{
				try
				{
					Parent.Cursor = Cursors.WaitCursor;

					// Each visible page is undone in its own try block, so one failure does not
					// stop the loop before the provider cleans up.
					for(int i=0; i < m_pages.Count; ++i)
					{
						try
						{
							if((m_pages[i] as Control).Visible)
							{
								(m_pages[i] as IWizardPage).Undo(m_vars);
							}
						}
						catch{}
					}

					m_provider.CleanupFailure(m_vars);

					(Parent as Form).DialogResult = DialogResult.Cancel;
					(Parent as Form).Close();
				}
				catch{throw;}
				finally
				{
					Parent.Cursor = Cursors.Default;
				}
			}

			public void cmdNext_Click(object sender, EventArgs e)
			{
				// For example, from page 1 with NextPageIndex 3, index 1 is pushed and page 3 is
				// shown; Back then pops 1 and skips page 2.
				m_page_history.Push(m_page_idx);
				(m_pages[m_page_idx] as Control).Visible = false;
				ShowCurrentPage(CurrentPage.NextPageIndex, true);
			}

			public void cmdBack_Click(object sender, EventArgs e)
			{
				(m_pages[m_page_idx] as Control).Visible = false;
				// Pop returns the page most recently left by Next, or 0 when the intro page was
				// skipped.
				int new_page_idx  = (int) m_page_history.Pop();
				ShowCurrentPage(new_page_idx, false);
			}

			public void ExplicitlyEnableBackButton(bool enable)
			{
				cmdBack.Enabled = enable;
			}

			public void cmdFinish_Click(object sender, EventArgs e)
			{
				try
				{
					Parent.Cursor = Cursors.WaitCursor;

					// Visible pages save their final values before the provider's FinishSuccess
					// reads m_vars.
					for(int i=0; i < m_pages.Count; ++i)
					{
						if((m_pages[i] as Control).Visible)
						{
							(m_pages[i] as IWizardPage).Serialise(m_vars);
						}
					}

					//	send success to the provider
					m_provider.FinishSuccess(m_vars);

					(Parent as Form).DialogResult = DialogResult.OK;
					(Parent as Form).Close();
				}
				catch{throw;}
				finally
				{
					Parent.Cursor = Cursors.Default;
				}
			}

			/// <summary>
			/// Pages call these two callbacks, passed to them in AddPage, to toggle the Next and
			/// Finish buttons.
			/// </summary>
			private void ForwardEnable(object sender, bool enable)
			{
				cmdNext.Enabled = enable;
			}

			private void FinishEnable(object sender, bool enable)
			{
				cmdFinish.Enabled = enable;
			}
		}
	}
}
