using System.Linq;
using Zenject;
using UnityEngine;

namespace SytaRen
{
    /// <summary>
    /// Factory class for spawning UI elements from Prefabs. Uses Zenject's PlaceholderFactory, which supports Asset Bundle loading
    /// out of the box.
    /// 
    /// Usage:
    /// 
    /// In Zenject Installer:
    /// Container.BindFactory<ProductPopup, ProductPopup.Factory>().FromFactory<ProductPopup.DefaultFactory>();
    /// Container.BindFactory<VirtualPurchaseConfirmation, VirtualPurchaseConfirmation.Factory>().FromFactory<VirtualPurchaseConfirmation.DefaultFactory>();
    /// (Note: this is called FromFactory not FromMethod, because the DefaultFactory that is set is a generic class,
    /// and FromMethod does not support these)
    /// 
    /// If an object is does not have the asset bundle name always loaded with it (such as when spawning it ad hoc when needed)
    /// then Zenject needs to know what type to use at the installation
    /// Do this in ProjectInstaller:
    /// Container.BindFactory<ProductPopup, ProductPopup.Factory>().FromFactory<ProductPopup.DefaultFactory>();
    /// (Note: this is again called FromFactory not FromMethod, because the DefaultFactory that is set is a generic class,
    /// and FromMethod does not support these)
    /// 
    /// In actual user (usually) follow the pattern:
    /// 1. Decalare top level field to inject with:
    ///[Inject] VirtualPurchase.Factory m_virtualPurchaseFactory; // Inject your factory
    ///
    /// 2. Set up the nav item like this:
    ///VirtualPurchase wizard = m_virtualPurchaseFactory.Create();
    ///wizard.InitFromPurchableItem( cannotAffordItem, currency );
    ///m_nav.AddToRoot( wizard.GetComponent<RectTransform>() )
    /// </summary>
    public class ResourceFactory<TValue> : PlaceholderFactory<TValue> where TValue : MonoBehaviour
    {
        /// <summary>
        /// Reads the prefab path from the ResourcePath attribute on TValue, so the path is known
        /// from the type alone without an instance. Inherited attributes are not searched, because
        /// the inherit argument is false.
        /// </summary>
        public static string GetResourcePath()
        {
            // FirstOrDefault gives null when the attribute is absent, and the "as" cast then keeps
            // it null, so the check below catches both cases.
            ResourcePathAttribute res = typeof(TValue).GetCustomAttributes(typeof(ResourcePathAttribute), false).FirstOrDefault() as ResourcePathAttribute;
            if (res == null)
            {
                // Failing loudly here means a class without the attribute is found when it is
                // first created, not when a later load fails. The message names
                // FactoryDefaultPath, but the attribute that is looked up is
                // ResourcePathAttribute.
                throw new MissingReferenceException("FactoryMonoBehaviour " + typeof(TValue) + "is missing the FactoryDefaultPath attribute");
            }

            return res.Path;
        }
    }
}
