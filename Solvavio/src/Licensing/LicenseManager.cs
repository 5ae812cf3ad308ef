/*
 * Keeps the program's license state, starting as Trial. On construction it registers itself as the
 * only instance and checks the key stored for the current user against the key generated from the
 * stored username. A key entered by the user is verified the same way, stored, announced through
 * LicenseChanged and followed by a background server check. A later server response that no longer
 * reports Licensed drops the state to ReverToTrial and marks the stored key as rejected.
 */
using System;
using System.Windows.Forms;

using Solvavio.Interfaces;
using Solvavio.Settings;
using Solvavio.WebService;

namespace Solvavio.Licensing
{
	internal class LicenseManager : ILicenseManager
	{
		/// <summary>
		/// Throws if an instance is already registered in ObjectBroker; registration happens before
		/// the registry check runs.
		/// </summary>
		public LicenseManager()
		{
			if (ObjectBroker.LicenseManager != null)
			{
				throw new Exception("Cannot instantiate >1 LicenseManager");
			}

			ObjectBroker.LicenseManager = this;

			LocalLicenseCheck();
		}

		//***********************************
		// ILicenseManager Implementation
		//***********************************

		public ProductStatus ProductStatus
		{
			get
			{
				return m_status;
			}
		}

		public string ReasonForRevertToTrial
		{
			get
			{
				return m_revert_reason;
			}
		}

		public event LicenseChangedDelegate LicenseChanged;
		
		/// <summary>
		/// Status stays Trial unless both values are present and the key matches; a mismatched key
		/// is overwritten with LICENSE_INVALID so later startups skip the comparison. No
		/// LicenseChanged event is raised here.
		/// </summary>
		private void LocalLicenseCheck()
		{
			// look in the registry.  If we have a license, check if it is valid
			string	username = RegistryHelper.GetCurrentUserValue("Username", "").ToString();
			string	license_key = RegistryHelper.GetCurrentUserValue("License", "").ToString();
			
			if (username.Length > 0 && license_key.Length > 0 && license_key != LICENSE_INVALID)
			{
				// verify the checksum
				string	correct_license_key = LicenseGenerator.GenerateLicense(username);
				if (license_key == correct_license_key)
				{
					m_status = ProductStatus.Licensed;
				}
				else
				{
					// if the license is wrong, we should mark that somewhere
					RegistryHelper.SetCurrentUserValue("License", LICENSE_INVALID);
				}
			}
		}

		private void OnLicenseChanged()
		{
			if (LicenseChanged != null)
			{
				LicenseChanged(this);
			}
		}

		/// <summary>
		/// Only a Licensed to not-Licensed change has an effect; a trial copy is left as it is
		/// whatever the server reports.
		/// </summary>
		public void RespondToWebService(SolvavioWebResponse response)
		{
			// a license the server no longer accepts reverts to trial
			if (m_status == ProductStatus.Licensed && response.Status != ProductStatus.Licensed)
			{
				m_status = ProductStatus.ReverToTrial;
				m_revert_reason = response.RevertReason;
				RegistryHelper.SetCurrentUserValue("License", LICENSE_INVALID);
				OnLicenseChanged();
			}
		}
		
		public void RefreshLicense()
		{
			SolvavioNotificationService.PerformLicenseAndUpgradeCheck();
		}

		public void ShowLicensingDialog(IWin32Window parent)
		{
			frmLicense		dlg = new frmLicense();
			
			dlg.ShowDialog(parent);
		}

		/// <summary>
		/// On a mismatch this throws with the localised IDS_LIC_INVALID text and leaves registry
		/// and status unchanged. LicenseChanged handlers run while the lock on this instance is
		/// held.
		/// </summary>
		public void LicenseApplication(string username, string license_key)
		{
			lock (this)
			{
				// check that the license is correct
				string	generated_license = LicenseGenerator.GenerateLicense(username);
                if (license_key != generated_license)
				{
					throw new Exception(Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LIC_INVALID"]);
				}
				
				// working, so keep it forever ;-)
				RegistryHelper.SetCurrentUserValue("License", license_key);
				RegistryHelper.SetCurrentUserValue("Username", username);
				
				m_status = ProductStatus.Licensed;
				OnLicenseChanged();

				// Returns at once; the server check runs on its own thread.
				RefreshLicense();
			}
		}

		/// <summary>
		/// Written over a rejected key; LocalLicenseCheck treats it as no license at all.
		/// </summary>
		private const string	LICENSE_INVALID = "_INVALID_LICENSE_";

		private ProductStatus	m_status = ProductStatus.Trial;
		private string			m_revert_reason = "";
	}
}
