/*
 * Holds a show-UI-help flag that starts off. Each toggle flips it and broadcasts the new value
 * through OnShowUIHelp, and IsShowingUIHelp reads it without raising an event.
 */
using Zenject;

namespace SytaRen.Services
{
    public class UIHelpManager
    {
        [Inject] public EventManager EventManager { private get; set; }
        
        private bool showUIHelp = false;

        public void ToggleShowUIHelp()
        {
            
            showUIHelp = !showUIHelp;
            EventManager.TriggerEvent(EventManager.Event.OnShowUIHelp, null, showUIHelp);
        }

        public bool IsShowingUIHelp()
        {
            return showUIHelp;
        }
    }
}
