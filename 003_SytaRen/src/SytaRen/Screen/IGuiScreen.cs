/*
 * Declares what the screen controller needs from a screen beyond showing and hiding: its Unity
 * object, name key, menu options, subscreens and first selectable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SytaRen.Screen
{
    /// <summary>
    /// A screen on the stack of the screen controller.
    /// </summary>
    public interface IGuiScreen : IShowable
    {
        /// <summary>
        /// These lowercase names match Unity's Component members, so a MonoBehaviour screen
        /// satisfies them without extra code.
        /// </summary>
        GameObject gameObject { get; }

        Transform transform { get; }

        string name { get; }

        string GetScreenNameKey();

        void Construct(Controller.ScreenController controller);

        void CollectCustomData(DataCollector data);

        bool IsOverlay();

        GuiMenu.MenuOption[] GetMenuOptions();

        IEnumerable<Type> RequiredSubscreens();

        Selectable GetFirstSelectable();
    }
}
