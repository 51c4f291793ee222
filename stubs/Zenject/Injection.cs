// Replaces Zenject (DI container): the inject attributes, IInitializable, Installer and ZenjectException.
using System;

namespace Zenject
{
    /// <summary>
    /// Marks a field, property or method the container fills after construction; it fails when
    /// the type has no binding.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public class InjectAttribute : Attribute
    {
    }

    /// <summary>
    /// Like [Inject], but left as it is when the type has no binding.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class InjectOptionalAttribute : Attribute
    {
    }

    /// <summary>
    /// Initialize runs once for each binding made under this interface, when the container's
    /// roots are resolved.
    /// </summary>
    public interface IInitializable
    {
        void Initialize();
    }

    public class ZenjectException : Exception
    {
        public ZenjectException(string message)
            : base(message)
        {
        }

        public ZenjectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public abstract class Installer<TDerived> where TDerived : Installer<TDerived>
    {
        [Inject]
        protected DiContainer Container { get; set; }

        public abstract void InstallBindings();

        /// <summary>
        /// Makes the installer through the container, so its Container is injected, and runs it.
        /// </summary>
        public static void Install(DiContainer container)
        {
            container.Instantiate<TDerived>().InstallBindings();
        }
    }
}
