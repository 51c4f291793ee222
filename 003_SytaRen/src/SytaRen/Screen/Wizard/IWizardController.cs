using System.Collections;

namespace SytaRen.Screen.Wizard
{
    /// <summary>
    /// Drives a wizard: fills it when configured, may run a coroutine once it is ready, and
    /// handles its completion.
    /// </summary>
    public interface IWizardController
    {
        void OnWizardConfigured(GuiWizard wizard);

        IEnumerator OnWizardReadyCoroutine(GuiWizard wizard);

        bool OnWizardCompleted(GuiWizard wizard);
    }
}
