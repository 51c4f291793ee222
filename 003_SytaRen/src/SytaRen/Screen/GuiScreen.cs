/*
 * Base behaviour for GUI screens. It records UTC timestamps when the screen is constructed with
 * its controller and when it is last shown and hidden, and reports how long ago each happened
 * through CollectCustomData. It also supplies default virtual hooks for menus, subscreens,
 * navigation and loading images, which return null, false or zero unless a subclass overrides
 * them. On destroy it drops every event subscription this screen holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace SytaRen.Screen
{
    public abstract class GuiScreen : MonoBehaviour, IGuiScreen, INavigationElement, IShowable
    {
        public abstract string GetScreenNameKey();

        [Inject] public EventManager EventManager { protected get; set; }
        
        protected Controller.IScreenInfo Controller { get; private set; }

        /// <summary>
        /// Each timestamp stays null until its event first happens, and later calls overwrite it,
        /// so it always holds the most recent time.
        /// </summary>
        DateTime? showTime = null;
        DateTime? constructTime = null;
        DateTime? hideTime = null;

        public void Construct(Controller.ScreenController controller)
        {
            Controller = controller;
            constructTime = DateTime.UtcNow;
        }

        /// <summary>
        /// The base implementation only stamps the show time and returns 0f. Overrides supply their
        /// own value.
        /// </summary>
        public virtual float Show(bool reset, bool refresh, IEnumerable<IGuiScreen>subscreens)
        {
            showTime = DateTime.UtcNow;
            return 0f;
        }

        public virtual float Hide(bool immediately)
        {
            hideTime = DateTime.UtcNow;
            return 0f;
        }

        public virtual void CollectCustomData(DataCollector data)
        {
            DateTime now = DateTime.UtcNow;
            using (data.Prefix("Screen"))
            {
                // Lifted nullable arithmetic gives null for an event that never happened. If the
                // screen was shown 2.5 s ago, ShownTime is 2.5.
                data["ShownTime"] = (now - showTime)?.TotalSeconds;
                data["CreatedTime"] = (now - constructTime)?.TotalSeconds;
                data["HideTime"] = (now - hideTime)?.TotalSeconds;
            }
        }
        
        public virtual void OnDestroy()
        {
            // Unsubscribing is skipped when no EventManager was injected.
            if (EventManager != null)
            {
                EventManager.UnSubscribeToAll(this);
            }
        }

        public virtual bool IsOverlay()
        {
            return false;
        }

        /// <summary>
        /// Provides the options for the menu as per <see cref="GuiMenu"/>.
        /// </summary>
        public virtual GuiMenu.MenuOption[] GetMenuOptions()
        {
            return null;
        }

        /// <summary>
        /// Used by ScreenController to decide all the subscreens it needs to show while showing this one.
        /// </summary>
        public virtual IEnumerable<Type> RequiredSubscreens()
        {
            return null;
        }

        public virtual Selectable GetFirstSelectable()
        {
            return null;
        }

        public virtual void SetNextNavigation(Selectable next)
        {      
        }

        public virtual Image GetLoadingImage()
        {
            return null;
        }
        
        
    }
}
