using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace EtsReferenceDumper.Oracle
{
    /// <summary>
    /// Reaches ETS's types and members by name, public or not. Whatever is not found throws
    /// <see cref="OracleStepException"/> naming the type and the member.
    /// </summary>
    internal static class Reflect
    {
        private const BindingFlags Everything = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static Type Type(Assembly assembly, string fullName)
            => assembly.GetType(fullName, false) ?? throw new OracleStepException("type " + fullName + " was not found in " + assembly.GetName().Name);

        /// <summary>The type from the assemblies loaded in the current AppDomain.</summary>
        public static Type Type(string fullName)
            => AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(fullName, false)).FirstOrDefault(type => type != null)
               ?? throw new OracleStepException("type " + fullName + " was not found in the loaded assemblies");

        public static ConstructorInfo Constructor(Type type, params string[] parameterTypeNames)
            => type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(c => Matches(c, parameterTypeNames))
               ?? throw new OracleStepException(Format(type) + " has no constructor (" + string.Join(", ", parameterTypeNames) + ")");

        public static object Create(ConstructorInfo constructor, params object[] arguments) => constructor.Invoke(arguments);

        public static MethodInfo Method(Type type, string name, params string[] parameterTypeNames)
            => Find(type, name, null, parameterTypeNames);

        public static MethodInfo Method(Type type, string name, bool isStatic, params string[] parameterTypeNames)
            => Find(type, name, isStatic, parameterTypeNames);

        private static MethodInfo Find(Type type, string name, bool? isStatic, string[] parameterTypeNames)
        {
            // An interface declares no inherited members itself, so its base interfaces are searched too.
            var types = new[] { type }.Concat(type.IsInterface ? type.GetInterfaces() : new Type[0]);
            return types.SelectMany(candidate => candidate.GetMethods(Everything))
                       .FirstOrDefault(m => m.Name == name && (isStatic == null || m.IsStatic == isStatic) && !m.IsGenericMethodDefinition && Matches(m, parameterTypeNames))
                   ?? throw new OracleStepException(Format(type) + " has no method " + name + "(" + string.Join(", ", parameterTypeNames) + ")");
        }

        /// <summary>"*" matches any parameter type; no names means no parameters.</summary>
        private static bool Matches(MethodBase method, string[] parameterTypeNames)
        {
            var parameters = method.GetParameters();
            return parameters.Length == parameterTypeNames.Length
                   && parameters.Select((parameter, index) => parameterTypeNames[index] == "*" || parameterTypeNames[index] == Format(parameter.ParameterType)).All(match => match);
        }

        /// <summary>An exception of the method stays wrapped in a TargetInvocationException.</summary>
        public static object Call(MethodInfo method, object target, params object[] arguments) => method.Invoke(target, arguments);

        /// <summary>A property's value; null for a null target.</summary>
        public static object Get(object target, string property)
        {
            if (target == null)
                return null;
            return TryGet(target, property, out var value)
                ? value
                : throw new OracleStepException(Format(target.GetType()) + " has no property " + property);
        }

        /// <summary>False when the type has no such property.</summary>
        public static bool TryGet(object target, string property, out object value)
        {
            value = null;
            var info = target == null ? null : Property(target.GetType(), property);
            if (info == null)
                return false;
            value = info.GetValue(target, null);
            return true;
        }

        private static PropertyInfo Property(Type type, string name)
        {
            // The most derived declaration wins; an interface's base interfaces are searched as well.
            foreach (var candidate in new[] { type }.Concat(type.GetInterfaces()))
            {
                var property = candidate.GetProperties(Everything).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
                if (property != null)
                    return property;
            }
            return null;
        }

        public static void SetStatic(Type type, string name, object value)
        {
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null)
            {
                property.SetValue(null, value, null);
                return;
            }
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        ?? throw new OracleStepException(Format(type) + " has no static member " + name);
            field.SetValue(null, value);
        }

        /// <summary>
        /// A type as the calls spell it: "System.String", "System.String[]",
        /// "System.Func&lt;System.String&gt;".
        /// </summary>
        public static string Format(Type type)
        {
            if (type.IsArray)
                return Format(type.GetElementType()) + "[]";
            if (!type.IsGenericType)
                return type.FullName ?? type.Name;
            var definition = type.GetGenericTypeDefinition().FullName ?? type.Name;
            var tick = definition.IndexOf('`');
            return (tick < 0 ? definition : definition.Substring(0, tick)) + "<" + string.Join(",", type.GetGenericArguments().Select(Format)) + ">";
        }

        /// <summary>A delegate of the given type that returns value, whatever it is called with.</summary>
        public static Delegate ConstantDelegate(Type delegateType, object value) => RecordingDelegate(delegateType, value, _ => { });

        /// <summary>
        /// A delegate of the given type that hands its arguments to record and returns result.
        /// </summary>
        public static Delegate RecordingDelegate(Type delegateType, object result, Action<object[]> record)
        {
            var invoke = delegateType.GetMethod("Invoke") ?? throw new OracleStepException(Format(delegateType) + " is not a delegate type");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression body = Expression.Invoke(Expression.Constant(record),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType != typeof(void))
                body = Expression.Block(body, Expression.Convert(Expression.Constant(result, typeof(object)), invoke.ReturnType));
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }
    }
}
