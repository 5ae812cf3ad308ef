/*
 * Declares a wizard page contract extending IWizardPage and the wizard's modes.
 */
using System.Collections.Generic;
using WizardBase;
using System.Collections;

namespace Wizard
{
    public interface IExtendedWizardPage : IWizardPage
    {
        void Confirm(IDictionary vars);
        void Cancel(IDictionary vars);
        bool HasChanged();
    }

    public enum WizardMode
    {
        Easy,
        Expert,
        /// <summary>
        /// EasyMode shares Easy's value.
        /// </summary>
        EasyMode = Easy
    }
}
