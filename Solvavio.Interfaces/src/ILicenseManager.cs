namespace Solvavio.Interfaces
{
    using System.Windows.Forms;

	public interface ILicenseManager
	{
        ProductStatus ProductStatus { get; }
        /// <summary>
        /// Text explaining a RevertToTrial status.
        /// </summary>
        string ReasonForRevertToTrial { get; }

        /// <summary>
        /// Raised with the manager whose licence changed, so handlers can re-read ProductStatus
        /// from it.
        /// </summary>
        event LicenseChangedDelegate LicenseChanged;
        
        void RefreshLicense();
        /// <summary>
        /// Takes the owning window for the licence dialog.
        /// </summary>
        void ShowLicensingDialog(IWin32Window parent);
	}

	public enum ProductStatus
	{
        /// <summary>The product is purchased and fully-licensed.</summary>
		Full,
		Licensed = Full,
		Registered = Full,
		Register = Full,
		FullVersion = Full,
        /// <summary>The product is unpurchased and in a trial period.</summary>
		Trial,
        /// <summary>The product was bought but has reverted to a trial version.</summary>
		RevertToTrial,
		ReverToTrial = RevertToTrial,
		/// <summary>The licence is not valid.</summary>
		Invalid
    }

    public delegate void LicenseChangedDelegate(ILicenseManager license_manager);
}
