/*
 * Zenject factory that creates wizard component GameObjects by component type. Create renames the
 * result "Type (Key)". The nested Custom factory loads a prefab resource named after the type and
 * creates it through the container.
 */
using SytaRen;
using static SytaRen.Screen.Wizard.GuiWizard;
using UnityEngine;
using Zenject;

public class WizardComponentFactory : PlaceholderFactory<WizComponentType, GameObject> {

    public GameObject Create(IWizComponent comp) {
        var obj = base.Create(comp.Type);
        obj.name = string.Format("{0} ({1})", comp.Type.ToString(), comp.Key);

        return obj;
    }

    /******************************************************************************/

    public class Custom : IFactory<WizComponentType, GameObject> {

        [Inject]
        public DiContainer Container { private get; set; }

        public GameObject Create(WizComponentType comp) {
            string componentName = string.Format("Component{0}", comp.ToString());
            // Example: a type whose ToString is "Text" loads the resource
            // "Instantiate/Wizard/ComponentText".
            string resourceName = string.Format("Instantiate/Wizard/{0}", componentName);

            // Creating through the DiContainer lets Zenject fill injected members on the new
            // prefab's components.
            return Container.InstantiatePrefabResource(resourceName);
        }
    }
}
