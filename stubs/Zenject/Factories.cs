// Replaces Zenject (DI container): IFactory, PlaceholderFactory and the BindFactory binders.
using System;

namespace Zenject
{
    public interface IFactory<out TValue>
    {
        TValue Create();
    }

    public interface IFactory<TParam1, out TValue>
    {
        TValue Create(TParam1 param);
    }

    public interface IFactory<TParam1, TParam2, out TValue>
    {
        TValue Create(TParam1 param1, TParam2 param2);
    }

    public interface IFactory<TParam1, TParam2, TParam3, out TValue>
    {
        TValue Create(TParam1 param1, TParam2 param2, TParam3 param3);
    }

    /// <summary>
    /// Bound with BindFactory; Create hands on to what the binding was told (FromNew or FromFactory).
    /// </summary>
    public class PlaceholderFactory<TValue> : IFactory<TValue>
    {
        internal Func<TValue> Method;

        public virtual TValue Create()
        {
            return Method();
        }
    }

    public class PlaceholderFactory<TParam1, TValue> : IFactory<TParam1, TValue>
    {
        internal Func<TParam1, TValue> Method;

        public virtual TValue Create(TParam1 param)
        {
            return Method(param);
        }
    }

    public class PlaceholderFactory<TParam1, TParam2, TValue> : IFactory<TParam1, TParam2, TValue>
    {
        internal Func<TParam1, TParam2, TValue> Method;

        public virtual TValue Create(TParam1 param1, TParam2 param2)
        {
            return Method(param1, param2);
        }
    }

    public class PlaceholderFactory<TParam1, TParam2, TParam3, TValue> : IFactory<TParam1, TParam2, TParam3, TValue>
    {
        internal Func<TParam1, TParam2, TParam3, TValue> Method;

        public virtual TValue Create(TParam1 param1, TParam2 param2, TParam3 param3)
        {
            return Method(param1, param2, param3);
        }
    }

    /// <summary>
    /// FromNew (the default, where the callers use it) instantiates TContract with the parameters as
    /// constructor arguments;
    /// FromFactory makes TSubFactory once for the binding and hands every Create to it.
    /// </summary>
    public class FactoryFromBinder<TContract>
    {
        private readonly DiContainer container;
        internal Func<TContract> Method;

        internal FactoryFromBinder(DiContainer container)
        {
            this.container = container;
            FromNew();
        }

        public void FromNew()
        {
            Method = () => container.Instantiate<TContract>();
        }

        public void FromFactory<TSubFactory>()
            where TSubFactory : IFactory<TContract>
        {
            IFactory<TContract> factory = null;
            Method = () => (factory ??= container.Instantiate<TSubFactory>()).Create();
        }
    }

    public class FactoryFromBinder<TParam1, TContract>
    {
        private readonly DiContainer container;
        internal Func<TParam1, TContract> Method;

        internal FactoryFromBinder(DiContainer container)
        {
            this.container = container;
            FromNew();
        }

        public void FromNew()
        {
            Method = param1 => container.Instantiate<TContract>(DiContainer.Arg(param1));
        }

        public void FromFactory<TSubFactory>()
            where TSubFactory : IFactory<TParam1, TContract>
        {
            IFactory<TParam1, TContract> factory = null;
            Method = param1 => (factory ??= container.Instantiate<TSubFactory>()).Create(param1);
        }
    }

    public class FactoryFromBinder<TParam1, TParam2, TContract>
    {
        private readonly DiContainer container;
        internal Func<TParam1, TParam2, TContract> Method;

        internal FactoryFromBinder(DiContainer container)
        {
            this.container = container;
            FromNew();
        }

        public void FromNew()
        {
            Method = (param1, param2) => container.Instantiate<TContract>(
                DiContainer.Arg(param1), DiContainer.Arg(param2));
        }

        public void FromFactory<TSubFactory>()
            where TSubFactory : IFactory<TParam1, TParam2, TContract>
        {
            IFactory<TParam1, TParam2, TContract> factory = null;
            Method = (param1, param2) => (factory ??= container.Instantiate<TSubFactory>()).Create(param1, param2);
        }
    }

    public class FactoryFromBinder<TParam1, TParam2, TParam3, TContract>
    {
        private readonly DiContainer container;
        internal Func<TParam1, TParam2, TParam3, TContract> Method;

        /// <summary>
        /// Unlike the one- and two-parameter binders, this constructor sets no FromNew default.
        /// Method therefore stays null until FromFactory is called, so Create throws a
        /// NullReferenceException. In Zenject, FromNew is the default when no From method is given.
        /// </summary>
        internal FactoryFromBinder(DiContainer container)
        {
            this.container = container;
        }

        public void FromFactory<TSubFactory>()
            where TSubFactory : IFactory<TParam1, TParam2, TParam3, TContract>
        {
            IFactory<TParam1, TParam2, TParam3, TContract> factory = null;
            Method = (param1, param2, param3) => (factory ??= container.Instantiate<TSubFactory>()).Create(param1, param2, param3);
        }
    }
}
