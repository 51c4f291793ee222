/*
 * Declares an empty attribute with no properties and default usage rules.
 */
using System;

namespace SytaRen.Screen.Transition
{
    public class ScreenTransitionAttribute : Attribute
    {
        public ScreenTransitionAttribute()
        { }
    }
}
