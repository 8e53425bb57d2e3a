// A stand-in for the engine's script runtime (Boo.Lang, UnityScript.Lang), not those libraries: only the
// members that src/ calls.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Boo.Lang
{
    public class Hash : Hashtable
    {
    }
}

namespace Boo.Lang.Runtime
{
    public static class RuntimeServices
    {
        public static object Coerce(object value, Type toType)
        {
            return value == null || toType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, toType);
        }

        public static bool EqualityOperator(object lhs, object rhs) => Equals(lhs, rhs);

        // src/ adds only to a string, and that joins both as strings.
        public static object InvokeBinaryOperator(string operatorName, object lhs, object rhs)
        {
            if (operatorName != "op_Addition")
                throw new NotSupportedException(operatorName);

            return string.Concat(lhs, rhs);
        }

        public static object GetSlice(object target, string name, object[] args) => ((IDictionary)target)[args[0]];
    }
}

namespace UnityScript.Lang
{
    public class Array : ArrayList
    {
        public int length => Count;
    }

    public static class UnityRuntimeServices
    {
        // Calls the method that takes as many arguments, each coerced to its parameter's type.
        public static object Invoke(object target, string name, object[] args, Type scriptBaseType)
        {
            MethodInfo method = target.GetType().GetMethods().First(m => m.Name == name && m.GetParameters().Length == args.Length);
            ParameterInfo[] parameters = method.GetParameters();

            return method.Invoke(target, args.Select((arg, i) => Boo.Lang.Runtime.RuntimeServices.Coerce(arg, parameters[i].ParameterType)).ToArray());
        }

        public static object GetProperty(object target, string name)
        {
            PropertyInfo property = target.GetType().GetProperty(name);

            return property != null ? property.GetValue(target) : target.GetType().GetField(name).GetValue(target);
        }
    }
}
