// A stand-in for the engine's script runtime (Boo.Lang, UnityScript.Lang), not those libraries: only the
// members that src/ calls.
using System;
using System.Collections;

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
    }
}

namespace UnityScript.Lang
{
    public class Array : ArrayList
    {
        public int length => Count;
    }
}
