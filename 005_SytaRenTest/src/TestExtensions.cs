/*
 * Zenject helpers that bind an NSubstitute mock for T. BindSubstitute rebinds T if it is already
 * bound and binds it fresh otherwise. FromSubstitute then creates the mock, lets the optional
 * config set up its calls, and binds that single instance.
 */
using System;
using System.Diagnostics;
using NSubstitute;
using Zenject;
using Debug = UnityEngine.Debug;

namespace SytaRen.Test
{
    public static class TestExtensions
    {
        public static ScopeConcreteIdArgConditionCopyNonLazyBinder BindSubstitute<T>(this DiContainer container, Action<T> config = null) where T : class
        {
            // Rebind drops any existing binding, so an earlier installer's binding for T is
            // replaced rather than added to.
            var binding =
                container.HasBinding<T>() ? container.Rebind<T>() :
                container.Bind<T>();

            return binding.FromSubstitute(config);
        }
        
        public static ScopeConcreteIdArgConditionCopyNonLazyBinder FromSubstitute<T>(this FromBinderGeneric<T> binder, Action<T> config = null) where T : class
        {
            var substitute = Substitute.For<T>();
            
            config?.Invoke(substitute);
            return binder.FromInstance(substitute);
        }
    }
}
