using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using SytaRen.Screen.Controller;
using SytaRen.EyeTracking;
using TMPro;

// In order to use TabController

namespace SytaRen.Screen
{
    /// <summary>
    /// Tab-screens are screens that show a set of tabs, and a nested tab screen.
    ///
    /// </summary>
    public abstract class GuiTabScreen : GuiScreen
    {
        /// <summary>
        /// This is assigned in the Unity inspector. The tab methods below throw if it is left
        /// unset.
        /// </summary>
        [SerializeField] private TabController _tabs;
        
        /// <summary>
        /// Gets the tab controller.
        /// </summary>
        protected TabController GetTabs()
        {
            return _tabs;
        }
        
        public int GetSelectedTab()
        {
            return _tabs.GetSelectedTab();
        }

        /// <summary>
        /// The index is passed to the tab controller without checks here, and TabCount gives the
        /// number of tabs.
        /// </summary>
        public void SetSelectedTab(int index)
        {
            _tabs.SelectTab(index);
        }

        public int TabCount => _tabs.GetTabCount();
    }
}
