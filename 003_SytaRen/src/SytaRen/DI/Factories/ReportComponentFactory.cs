/*
 * Creates report component views from Resources prefabs through the Zenject container. It prefers
 * a prefab specific to the component type's Id, falls back to the shared base prefab, and then
 * hands the component type to the new view.
 */
using System;
using UnityEngine;
using Zenject;
using SytaRen.Reports;
using SytaRen.Extensions;

namespace SytaRen.DI.Factories
{
    public class ReportComponentFactory : PlaceholderFactory<ComponentType, ReportComponentView>
    {
        // custom implementation necessary since PlaceholderFactory only accepts Type for the placeholder
        public class Custom : IFactory<ComponentType, ReportComponentView>
        {
            private static readonly string BASE_COMPONENT_PREFAB_NAME = "Instantiate/Report/ReportComponent";

            [Inject]
            public DiContainer Container
            {
                private get;
                set;
            }
            
            public ReportComponentView Create(ComponentType type)
            {
                GameObject instance;
                
                try
                {
                    // For Id 7 this first tries "Instantiate/Report/ReportComponent7". A
                    // ZenjectException, as when that resource is missing, triggers the fallback to
                    // the base prefab.
                    instance = Container.InstantiatePrefabResource(BASE_COMPONENT_PREFAB_NAME + type.Id);
                }
                catch (ZenjectException)
                {
                    // fallback to base component if no special prefab
                    instance = Container.InstantiatePrefabResource(BASE_COMPONENT_PREFAB_NAME);
                }

                ReportComponentView component = instance.GetSubclassComponent<ReportComponentView>();
                // The view receives its ComponentType here, after the container has injected it.
                component.SetSource(type);
                
                return component;
            }
        }
    }
}
