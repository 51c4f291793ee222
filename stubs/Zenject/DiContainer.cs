// Replaces Zenject (DI container): the DiContainer the installers, factories and test helpers call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenject
{
    /// <summary>
    /// Holds bindings from contract types to the way their instances are made, and builds objects
    /// by constructor injection followed by [Inject]/[InjectOptional] member injection.
    /// </summary>
    public partial class DiContainer
    {
        private const BindingFlags MEMBERS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Every contract a binding answers, in binding order.
        private readonly List<KeyValuePair<Type, Binding>> contracts = new List<KeyValuePair<Type, Binding>>();

        private readonly HashSet<object> initialized = new HashSet<object>(ReferenceEqualityComparer.Instance);

        public DiContainer()
        {
            AddBinding(typeof(DiContainer), new[] { typeof(DiContainer) }).Provider = created => this;
        }

        public ConcreteIdBinderGeneric<TContract> Bind<TContract>()
        {
            return new ConcreteIdBinderGeneric<TContract>(this, AddBinding(typeof(TContract), new[] { typeof(TContract) }));
        }

        public ConcreteIdBinderGeneric<TContract> Rebind<TContract>()
        {
            Unbind<TContract>();
            return Bind<TContract>();
        }

        public bool Unbind<TContract>()
        {
            return contracts.RemoveAll(c => c.Key == typeof(TContract)) > 0;
        }

        /// <summary>
        /// Removes the bindings of TConcrete's interfaces that are made to TConcrete.
        /// </summary>
        public bool UnbindInterfacesTo<TConcrete>()
        {
            var interfaces = typeof(TConcrete).GetInterfaces();
            return contracts.RemoveAll(c => interfaces.Contains(c.Key) && c.Value.Concrete == typeof(TConcrete)) > 0;
        }

        public bool HasBinding<TContract>()
        {
            return contracts.Any(c => c.Key == typeof(TContract));
        }

        public FromBinder BindInterfacesTo<T>()
        {
            return new FromBinder(this, AddBinding(typeof(T), typeof(T).GetInterfaces()));
        }

        public FromBinder BindInterfacesAndSelfTo<T>()
        {
            return new FromBinder(this, AddBinding(typeof(T), typeof(T).GetInterfaces().Append(typeof(T))));
        }

        public FactoryFromBinder<TContract> BindFactory<TContract, TFactory>()
            where TFactory : PlaceholderFactory<TContract>
        {
            var binder = new FactoryFromBinder<TContract>(this);
            BindFactory<TFactory>(factory => factory.Method = () => binder.Method());
            return binder;
        }

        public FactoryFromBinder<TParam1, TContract> BindFactory<TParam1, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TContract>
        {
            var binder = new FactoryFromBinder<TParam1, TContract>(this);
            BindFactory<TFactory>(factory => factory.Method = param1 => binder.Method(param1));
            return binder;
        }

        public FactoryFromBinder<TParam1, TParam2, TContract> BindFactory<TParam1, TParam2, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TContract>
        {
            var binder = new FactoryFromBinder<TParam1, TParam2, TContract>(this);
            BindFactory<TFactory>(factory => factory.Method = (param1, param2) => binder.Method(param1, param2));
            return binder;
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TContract> BindFactory<TParam1, TParam2, TParam3, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TParam3, TContract>
        {
            var binder = new FactoryFromBinder<TParam1, TParam2, TParam3, TContract>(this);
            BindFactory<TFactory>(factory => factory.Method = (param1, param2, param3) => binder.Method(param1, param2, param3));
            return binder;
        }

        /// <summary>
        /// A factory is one instance per binding, made and injected like any class, whose Create
        /// then hands on to what its binder was told.
        /// </summary>
        private void BindFactory<TFactory>(Action<TFactory> connect)
        {
            var binding = AddBinding(typeof(TFactory), new[] { typeof(TFactory) });
            binding.Single = true;
            binding.Provider = created => Construct(typeof(TFactory), null, factory =>
            {
                connect((TFactory)factory);
                created(factory);
            });
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type contract)
        {
            var binding = FindBinding(contract);
            if (binding == null)
            {
                throw new ZenjectException("Unable to resolve '" + contract + "': it has no binding.");
            }
            return Get(binding);
        }

        public T Instantiate<T>()
        {
            return (T)Construct(typeof(T), null, null);
        }

        /// <summary>
        /// The extra arguments fill the constructor parameters their types fit, in order; the
        /// other parameters are resolved.
        /// </summary>
        public T Instantiate<T>(IEnumerable<object> extraArgs)
        {
            return (T)Construct(typeof(T), extraArgs.Select(a => new KeyValuePair<Type, object>(a?.GetType(), a)).ToList(), null);
        }

        internal T Instantiate<T>(params KeyValuePair<Type, object>[] typedArgs)
        {
            return (T)Construct(typeof(T), typedArgs.ToList(), null);
        }

        internal static KeyValuePair<Type, object> Arg<T>(T value)
        {
            return new KeyValuePair<Type, object>(typeof(T), value);
        }

        public void Inject(object injectable)
        {
            var hierarchy = new Stack<Type>();
            for (var type = injectable.GetType(); type != null; type = type.BaseType)
            {
                hierarchy.Push(type);
            }

            foreach (var type in hierarchy)
            {
                foreach (var field in type.GetFields(MEMBERS))
                {
                    if (TryResolveMember(field, field.FieldType, out var value))
                    {
                        field.SetValue(injectable, value);
                    }
                }
                foreach (var property in type.GetProperties(MEMBERS))
                {
                    if (TryResolveMember(property, property.PropertyType, out var value))
                    {
                        var setter = property.GetSetMethod(true);
                        if (setter == null)
                        {
                            throw new ZenjectException("Injected property '" + type + "." + property.Name + "' has no setter.");
                        }
                        setter.Invoke(injectable, new[] { value });
                    }
                }
                foreach (var method in type.GetMethods(MEMBERS))
                {
                    if (method.IsDefined(typeof(InjectAttribute), false))
                    {
                        method.Invoke(injectable, method.GetParameters().Select(p => ResolveParameter(type, p)).ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// What a scene's context does once installation is done: creates each NonLazy binding,
        /// then initializes once each binding made under IInitializable, in binding order. Each
        /// root that fails goes to onError with its binding's type and the next one goes on;
        /// without onError the first failure is thrown.
        /// </summary>
        public void ResolveRoots(Action<Type, Exception> onError = null)
        {
            // In Zenject, ResolveRoots takes no error callback. The Initialize calls come from the
            // scene context's kernel, not from the container.
            var nonLazy = contracts.Select(c => c.Value).Where(b => b.NonLazy).Distinct().ToList();
            var initializables = contracts.Where(c => c.Key == typeof(IInitializable)).Select(c => c.Value).ToList();
            foreach (var binding in nonLazy)
            {
                RunRoot(binding, () => Get(binding), onError);
            }
            foreach (var binding in initializables)
            {
                RunRoot(binding, () =>
                {
                    var initializable = (IInitializable)Get(binding);
                    if (initialized.Add(initializable))
                    {
                        initializable.Initialize();
                    }
                }, onError);
            }
        }

        private static void RunRoot(Binding binding, Action run, Action<Type, Exception> onError)
        {
            if (onError == null)
            {
                run();
                return;
            }
            try
            {
                run();
            }
            catch (Exception e)
            {
                onError(binding.Concrete, e);
            }
        }

        internal Binding AddBinding(Type concrete, IEnumerable<Type> contractTypes)
        {
            var binding = new Binding { Concrete = concrete };
            foreach (var contract in contractTypes)
            {
                contracts.Add(new KeyValuePair<Type, Binding>(contract, binding));
            }
            return binding;
        }

        private Binding FindBinding(Type contract)
        {
            var found = contracts.Where(c => c.Key == contract).Select(c => c.Value).ToList();
            if (found.Count > 1)
            {
                throw new ZenjectException("Found multiple bindings for '" + contract + "' where one was expected.");
            }
            return found.FirstOrDefault();
        }

        /// <summary>
        /// A single binding keeps its instance from the moment it is made, before its members are
        /// injected, so singletons injecting each other by member resolve; a binding asked for
        /// again while it is still being made is a circular dependency.
        /// </summary>
        internal object Get(Binding binding)
        {
            if (binding.Single && binding.HasInstance)
            {
                return binding.Instance;
            }
            if (binding.Creating)
            {
                throw new ZenjectException("Circular dependency while creating '" + binding.Concrete + "'.");
            }

            binding.Creating = true;
            Action<object> created = instance =>
            {
                binding.Creating = false;
                if (binding.Single)
                {
                    binding.Instance = instance;
                    binding.HasInstance = true;
                }
            };
            try
            {
                var instance = binding.Provider != null
                    ? binding.Provider(created)
                    : Construct(binding.Concrete, null, created);
                created(instance);
                return instance;
            }
            catch
            {
                binding.Instance = null;
                binding.HasInstance = false;
                throw;
            }
            finally
            {
                binding.Creating = false;
            }
        }

        /// <summary>
        /// Calls the constructor with the most parameters, filling them from the typed extra
        /// arguments first, then from the bindings, then from their default values; created sees
        /// the new object before its members are injected.
        /// </summary>
        internal object Construct(Type type, List<KeyValuePair<Type, object>> args, Action<object> created)
        {
            if (type.IsAbstract || type.IsInterface)
            {
                throw new ZenjectException("Unable to instantiate abstract type or interface '" + type + "'.");
            }
            var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
            if (constructors.Length == 0)
            {
                constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic);
            }
            // This stub takes no account of an [Inject] attribute on a constructor. Zenject uses
            // that attribute to pick among several constructors, while this stub always picks the
            // public one with the most parameters.
            var constructor = constructors.OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null)
            {
                throw new ZenjectException("Type '" + type + "' has no constructor.");
            }

            var unused = args ?? new List<KeyValuePair<Type, object>>();
            var values = constructor.GetParameters().Select(parameter =>
            {
                var index = unused.FindIndex(a => a.Key == null
                    ? !parameter.ParameterType.IsValueType
                    : parameter.ParameterType.IsAssignableFrom(a.Key));
                if (index < 0)
                {
                    return ResolveParameter(type, parameter);
                }
                var value = unused[index].Value;
                unused.RemoveAt(index);
                return value;
            }).ToArray();
            if (unused.Count > 0)
            {
                throw new ZenjectException("Extra arguments " + string.Join(", ", unused.Select(a => a.Key))
                                           + " were not used when instantiating '" + type + "'.");
            }

            object instance;
            try
            {
                instance = constructor.Invoke(values);
            }
            catch (TargetInvocationException e)
            {
                throw new ZenjectException("Constructor of '" + type + "' failed: " + e.InnerException.Message, e.InnerException);
            }
            created?.Invoke(instance);
            Inject(instance);
            return instance;
        }

        private object ResolveParameter(Type owner, ParameterInfo parameter)
        {
            var binding = FindBinding(parameter.ParameterType);
            if (binding != null)
            {
                return Get(binding);
            }
            if (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }
            throw new ZenjectException("Unable to resolve '" + parameter.ParameterType + "' for parameter '"
                                       + parameter.Name + "' of '" + owner + "'.");
        }

        private bool TryResolveMember(MemberInfo member, Type memberType, out object value)
        {
            value = null;
            var optional = member.IsDefined(typeof(InjectOptionalAttribute), false);
            if (!optional && !member.IsDefined(typeof(InjectAttribute), false))
            {
                return false;
            }
            var binding = FindBinding(memberType);
            if (binding == null)
            {
                if (optional)
                {
                    return false;
                }
                throw new ZenjectException("Unable to resolve '" + memberType + "' for member '" + member.Name
                                           + "' of '" + member.DeclaringType + "'.");
            }
            value = Get(binding);
            return true;
        }
    }

    /// <summary>
    /// One binding: the contracts that name it live in the container; it knows its concrete type,
    /// how it is made (null: by constructor), its scope and whether it is a root.
    /// </summary>
    internal class Binding
    {
        public Type Concrete;
        public Func<Action<object>, object> Provider;
        public bool Single;
        public bool NonLazy;
        public bool HasInstance;
        public object Instance;
        public bool Creating;
    }
}
