using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace EtsReferenceDumper.Oracle
{
    /// <summary>
    /// ETS's own Autofac, reached by reflection: the session loads Autofac from the ETS folder, and
    /// its version is ETS's, not ours to pin.
    /// </summary>
    internal sealed class AutofacBridge
    {
        private readonly Assembly _autofac;

        /// <summary>Binds to the Autofac assembly already loaded in this AppDomain.</summary>
        public AutofacBridge()
        {
            _autofac = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "Autofac")
                       ?? throw new OracleStepException("Autofac is not loaded in the ETS AppDomain");
        }

        /// <summary>
        /// The Action&lt;Autofac.ContainerBuilder&gt; that registers factory(componentContext) as the
        /// single instance of the service types; registered last, it replaces ETS's own registration.
        /// </summary>
        public Delegate RegistrationAction(Type componentType, Type[] serviceTypes, Func<object, object> factory)
        {
            Type builderType = Reflect.Type(_autofac, "Autofac.ContainerBuilder");
            Type contextType = Reflect.Type(_autofac, "Autofac.IComponentContext");
            // Register<T>(this ContainerBuilder, Func<IComponentContext, T>) with T the component type.
            MethodInfo register = Reflect.Type(_autofac, "Autofac.RegistrationExtensions").GetMethods(BindingFlags.Public | BindingFlags.Static)
                                      .FirstOrDefault(m => m.Name == "Register" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1
                                                           && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == builderType
                                                           && Reflect.Format(m.GetParameters()[1].ParameterType) == "System.Func<Autofac.IComponentContext,T>")
                                  ?? throw new OracleStepException("Autofac.RegistrationExtensions has no method Register<T>(ContainerBuilder, Func<IComponentContext, T>)");
            ParameterExpression context = Expression.Parameter(contextType, "context");
            Delegate activator = Expression.Lambda(typeof(Func<,>).MakeGenericType(contextType, componentType),
                Expression.Convert(Expression.Invoke(Expression.Constant(factory), context), componentType), context).Compile();
            return Reflect.RecordingDelegate(typeof(Action<>).MakeGenericType(builderType), null, arguments =>
            {
                object registration = Reflect.Call(register.MakeGenericMethod(componentType), null, arguments[0], activator);
                registration = Reflect.Call(Reflect.Method(registration.GetType(), "As", "System.Type[]"), registration, new object[] { serviceTypes });
                Reflect.Call(Reflect.Method(registration.GetType(), "SingleInstance"), registration);
            });
        }

        /// <summary>ResolutionExtensions.Resolve(context, serviceType, TypedParameter...).</summary>
        public object Resolve(object context, Type serviceType, params (Type Type, object Value)[] parameters)
        {
            Type parameterType = Reflect.Type(_autofac, "Autofac.Core.Parameter");
            ConstructorInfo typed = Reflect.Constructor(Reflect.Type(_autofac, "Autofac.TypedParameter"), "System.Type", "System.Object");
            Array arguments = Array.CreateInstance(parameterType, parameters.Length);
            for (int index = 0; index < parameters.Length; index++)
                arguments.SetValue(Reflect.Create(typed, parameters[index].Type, parameters[index].Value), index);
            MethodInfo resolve = Reflect.Method(Reflect.Type(_autofac, "Autofac.ResolutionExtensions"), "Resolve", true,
                "Autofac.IComponentContext", "System.Type", "Autofac.Core.Parameter[]");
            return Reflect.Call(resolve, null, context, serviceType, arguments);
        }
    }
}
