// Replaces Zenject (DI container): the binder chain Bind/To/From*/As*/NonLazy.
using System;

namespace Zenject
{
    public class NonLazyBinder
    {
        internal readonly DiContainer Container;
        internal readonly Binding Binding;

        internal NonLazyBinder(DiContainer container, Binding binding)
        {
            Container = container;
            Binding = binding;
        }

        /// <summary>
        /// Makes the binding a root, created when the container's roots are resolved.
        /// </summary>
        public void NonLazy()
        {
            Binding.NonLazy = true;
        }
    }

    public class ScopeConcreteIdArgConditionCopyNonLazyBinder : NonLazyBinder
    {
        internal ScopeConcreteIdArgConditionCopyNonLazyBinder(DiContainer container, Binding binding)
            : base(container, binding)
        {
        }

        /// <summary>
        /// One instance, shared by every contract of this binding.
        /// </summary>
        public NonLazyBinder AsSingle()
        {
            Binding.Single = true;
            return this;
        }

        /// <summary>
        /// A new instance on every resolve (the scope when none is given).
        /// </summary>
        public NonLazyBinder AsTransient()
        {
            Binding.Single = false;
            return this;
        }
    }

    public partial class FromBinder : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal FromBinder(DiContainer container, Binding binding)
            : base(container, binding)
        {
        }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNew()
        {
            Binding.Provider = null;
            return this;
        }

        /// <summary>
        /// Resolves TObj, then gives what the getter returns from it.
        /// </summary>
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromResolveGetter<TObj, TResult>(Func<TObj, TResult> method)
        {
            Binding.Provider = created => method(Container.Resolve<TObj>());
            return this;
        }
    }

    public class FromBinderGeneric<TContract> : FromBinder
    {
        internal FromBinderGeneric(DiContainer container, Binding binding)
            : base(container, binding)
        {
        }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Binding.Provider = created => instance;
            return this;
        }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> method)
        {
            return FromResolveGetter<TObj, TContract>(method);
        }

        /// <summary>
        /// The factory is made once for this binding and its Create gives each instance.
        /// </summary>
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TContract>
        {
            IFactory<TContract> factory = null;
            Binding.Provider = created => (factory ??= Container.Instantiate<TFactory>()).Create();
            return this;
        }
    }

    public class ConcreteIdBinderGeneric<TContract> : FromBinderGeneric<TContract>
    {
        internal ConcreteIdBinderGeneric(DiContainer container, Binding binding)
            : base(container, binding)
        {
        }

        public FromBinderGeneric<TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Binding.Concrete = typeof(TConcrete);
            return new FromBinderGeneric<TConcrete>(Container, Binding);
        }
    }
}
