/*
 * Picks the login prefab by the DataSource value's name under "Instantiate/Login/", creates it
 * through the container and returns its ILoginMode component.
 */
using SytaRen.Extensions;
using SytaRen.TransferModel.Customer;
using Zenject;

namespace SytaRen.DI.Factories
{
    public class LoginModeFactory : PlaceholderFactory<DataSource, ILoginMode>
    {
        public class Custom : IFactory<DataSource, ILoginMode>
        {
            private const string RESOURCES_ROOT = "Instantiate/Login/";

            [Inject] public DiContainer Container { private get; set; }

            public ILoginMode Create(DataSource source)
            {
                // Enum concatenation uses the member name, so renaming a DataSource member means
                // renaming its prefab too.
                var resource = RESOURCES_ROOT + source;
                return Container.InstantiatePrefabResource(resource).GetSubclassComponent<ILoginMode>();
            }
        }
    }
}
