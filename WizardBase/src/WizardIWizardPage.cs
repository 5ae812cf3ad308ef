/*
 * Defines the contract between a wizard host and its content: pages get callbacks to enable Next
 * and Finish, save and restore state through a shared dictionary, and name the page that follows
 * them.
 */
using Braderio.UIBase;

namespace WizardBase
{
	public delegate void WizardButtonEnablerCallback(object sender, bool enable);

	public interface IWizardPage
	{
		void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler);
		void Serialise(System.Collections.IDictionary vars);
		void Undo(System.Collections.IDictionary vars);
		void Deserialise(System.Collections.IDictionary vars);
		/// <summary>
		/// Index into the host's page list, where the intro page is 0 and the main pages follow in
		/// the provider's order.
		/// </summary>
		int NextPageIndex { get; }
	}

	public interface IWizardProvider
	{
		IntroPage IntroductionPage { get; }

		IWizardPage[] MainPages { get; }

		string WizardTitle { get; }

		void CleanupFailure(System.Collections.IDictionary vars);
		void FinishSuccess(System.Collections.IDictionary vars);

		bool ShowCloseButton { get; }
	}
}
