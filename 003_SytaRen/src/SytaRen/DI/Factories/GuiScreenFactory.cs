/*
 * Creates a screen from a Resources prefab named after the screen type. For example,
 * typeof(GuiMenu) loads "Screen/GuiMenu". The namespace is dropped, so two types with the same
 * short name share a prefab.
 */
using System;
using SytaRen.Extensions;
using SytaRen.Screen;
using UnityEngine;
using Zenject;

namespace SytaRen.DI.Factories
{
    public class GuiScreenFactory : PlaceholderFactory<Type, IGuiScreen>
    {
        public class Custom : IFactory<Type, IGuiScreen>
        {
            private const string SCREEN_RESOURCES_DIR = "Screen";

            private readonly DiContainer container;

            public Custom(DiContainer container) {
                this.container = container;
            }

            public IGuiScreen Create(Type type)
            {
                return InstantiateScreen(type);
            }

            private IGuiScreen InstantiateScreen(Type type)
            {
                var resourcePath = $"{SCREEN_RESOURCES_DIR}/{type.Name}";
                var screen = container.InstantiatePrefabResource(resourcePath)
                    .GetSubclassComponent<IGuiScreen>();
                // When the prefab has no IGuiScreen component, this logs an error and returns
                // null. Callers must check the result.
                if (screen == null)
                {
                    Debug.LogError("IGuiScreen Factory failed to instantiate Screen of type " + type.Name +
                                   " at Resources path " + resourcePath);
                    return null;
                }
                // Setting the name replaces Unity's "(Clone)" suffix with the type's short name.
                screen.gameObject.name = type.Name;
                return screen;
            }
        }
    }
}
